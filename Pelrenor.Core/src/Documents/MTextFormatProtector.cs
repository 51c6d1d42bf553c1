using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Pelrenor.Core.Documents;

/// <summary>
/// Text ready to be written into a CAD entity. FormatPreserved is false when the placeholders did
/// not come back intact and the text was written as safe plain text instead.
/// </summary>
[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record MTextWritebackText(string Text, bool FormatPreserved);

/// <summary>
/// Protects MText formatting for translation. Format codes, braces, escapes and fields become
/// placeholder tokens ({{F1}}, {{V1}} ...) and paragraph breaks (\P) become line breaks, so only the
/// visible words are translated; PrepareForWriteback puts the codes back.
/// </summary>
public static class MTextFormatProtector
{
    public const string FormatKind = "MTextFormat";
    public const string FieldKind = "Field";

    /// <summary>
    /// Existing tokens are kept as they are, so protected text can be protected again. A field
    /// (%&lt;...&gt;%) is matched before the codes inside it.
    /// </summary>
    private static readonly Regex CodeRegex = new(
        @"(?<token>\{\{[A-Z]\d+\}\})|(?<field>%<.*?>%)|(?<paragraph>\\P)|(?<code>\\[ACcFfHQTWpS][^;]*;|\\U\+[0-9A-Fa-f]{4}|\\M\+[0-9A-Fa-f]{5}|\\[LlOoKkNX~\\{}]|[{}])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    internal static readonly Regex TokenRegex = new(@"\{\{[A-Z]\d+\}\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static (string Text, IReadOnlyList<PlaceholderToken> Placeholders) Extract(string text)
    {
        var placeholders = new List<PlaceholderToken>();
        int formats = 0, fields = 0;
        var normalized = CodeRegex.Replace(text ?? string.Empty, match =>
        {
            if (match.Groups["token"].Success)
            {
                return match.Value;
            }

            if (match.Groups["paragraph"].Success)
            {
                return "\n";
            }

            var field = match.Groups["field"].Success;
            var token = field ? $"{{{{V{++fields}}}}}" : $"{{{{F{++formats}}}}}";
            placeholders.Add(new PlaceholderToken(field ? FieldKind : FormatKind, match.Value, token));
            return token;
        });
        return (normalized, placeholders);
    }

    /// <summary>
    /// Line breaks become \P. When every placeholder appears exactly once and in its original order
    /// (and no other token is present) the codes are restored; otherwise every token is dropped and
    /// backslashes and braces are escaped, so the text cannot be read as format codes.
    /// </summary>
    public static MTextWritebackText PrepareForWriteback(string text, IEnumerable<PlaceholderToken> placeholders)
    {
        var tokens = (placeholders ?? []).ToArray();
        var normalized = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
        var markers = TokenRegex.Matches(normalized);
        if (markers.Select(static marker => marker.Value).SequenceEqual(tokens.Select(static token => token.NormalizedText), StringComparer.Ordinal))
        {
            var restored = new StringBuilder();
            var position = 0;
            for (var index = 0; index < markers.Count; index++)
            {
                restored.Append(ToParagraphs(normalized[position..markers[index].Index])).Append(tokens[index].OriginalText);
                position = markers[index].Index + markers[index].Length;
            }

            restored.Append(ToParagraphs(normalized[position..]));
            return new MTextWritebackText(restored.ToString(), true);
        }

        var plain = TokenRegex.Replace(normalized, string.Empty)
            .Replace("\\", "\\\\")
            .Replace("{", "\\{")
            .Replace("}", "\\}");
        return new MTextWritebackText(ToParagraphs(plain), false);
    }

    private static string ToParagraphs(string text) => text.Replace("\n", "\\P");
}
