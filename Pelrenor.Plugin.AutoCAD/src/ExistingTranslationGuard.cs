/*
 * Decides whether AutoCAD text has anything visible once its formatting is set aside. Normalize
 * turns dimension or MText control sequences into placeholder tokens, then strips the purely
 * formatting ones to test whether any text remains.
 */
using Pelrenor.Core.Documents;

namespace Pelrenor.Plugin.AutoCAD;

public sealed record ExistingTranslationSnapshot(
    string TargetText,
    string TargetSourceFingerprint);

internal static class ExistingTranslationTextNormalizer
{
    public static Result Normalize(string objectType, string rawText)
    {
        var text = rawText ?? string.Empty;
        // Dimension types are checked first. Any other type whose name contains MText, in any
        // case, uses the MText protector. Everything else passes through unchanged with no
        // placeholders.
        var placeholders = DimensionTextProtector.IsDimensionType(objectType)
            ? DimensionTextProtector.Extract(text)
            : IsMTextType(objectType)
                ? MTextFormatProtector.Extract(text)
                : (text, Array.Empty<PlaceholderToken>());

        var withoutVisibleControlText = placeholders.Item1;
        // After protection, the remaining ordinary text is what the user actually sees.
        foreach (var placeholder in placeholders.Item2)
        {
            // Measurements and field codes starting with %< stay in the text, so a string holding
            // only one of them still counts as visible.
            if (string.Equals(placeholder.Kind, "DimensionMeasurement", StringComparison.OrdinalIgnoreCase) ||
                placeholder.OriginalText.StartsWith("%<", StringComparison.Ordinal))
            {
                continue;
            }

            withoutVisibleControlText = withoutVisibleControlText
                .Replace(placeholder.NormalizedText, string.Empty);
        }

        // The returned text keeps every placeholder; only the visibility test uses the stripped
        // copy, and null or blank input gives false.
        return new Result(
            placeholders.Item1,
            placeholders.Item2,
            !string.IsNullOrWhiteSpace(withoutVisibleControlText));
    }

    private static bool IsMTextType(string objectType)
    {
        return !string.IsNullOrWhiteSpace(objectType) &&
               objectType.IndexOf("MText", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    internal sealed record Result(
        string NormalizedText,
        IReadOnlyList<PlaceholderToken> Placeholders,
        bool HasVisibleText);
}
