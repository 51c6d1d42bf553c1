/*
 * Hides placeholder text from a translation provider and checks the reply. Protect scans the
 * source left to right and swaps each occurrence of the given placeholders for a numbered
 * transport token, recording the original text and its position in a ProtectedTranslationText. The
 * caller sends EncodedText, then passes the provider's reply to Restore, which throws unless every
 * token comes back once and in source order. RestoreOrPlainText does the same but on failure
 * strips all tokens and reports the failure code instead of throwing.
 */
using System.Text;
using System.Text.RegularExpressions;
using Pelrenor.Core.Documents;

namespace Pelrenor.Core.Translation;

/// <summary>
/// Carries placeholder tokens through a machine-translation provider: each placeholder in the
/// text becomes a short transport token (⟨T1⟩, ⟨T2⟩ ...) that providers leave alone.
/// </summary>
public static class TranslationTokenProtector
{
    public static ProtectedTranslationText Protect(string text, IReadOnlyList<PlaceholderToken> placeholders)
    {
        var source = text ?? string.Empty;
        var tokens = (placeholders ?? [])
            .Select(static placeholder => placeholder.NormalizedText)
            .Where(static token => !string.IsNullOrEmpty(token))
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(static token => token.Length)
            .ToArray();
        if (tokens.Length == 0)
        {
            // With no replacements, Restore later rejects any transport marker the provider
            // returns as token_unexpected.
            return new ProtectedTranslationText(source, []);
        }

        var replacements = new List<TranslationTokenReplacement>();
        var pattern = new Regex(string.Join("|", tokens.Select(Regex.Escape)), RegexOptions.CultureInvariant);
        var encoded = pattern.Replace(source, match =>
        {
            // Each occurrence gets its own token, even when the same placeholder repeats: "{0} and
            // {0}" becomes "⟨T1⟩ and ⟨T2⟩". Order is read before Add, so ⟨T1⟩ carries Order 0.
            var transport = $"⟨T{replacements.Count + 1}⟩";
            replacements.Add(new TranslationTokenReplacement(transport, match.Value, replacements.Count));
            return transport;
        });
        return new ProtectedTranslationText(encoded, replacements);
    }
}

/// <summary>
/// Text as sent to the provider, and the way back: Restore insists on every transport token coming
/// back exactly once and in order; RestoreOrPlainText falls back to the text without any token.
/// </summary>
public sealed class ProtectedTranslationText
{
    private static readonly Regex TransportRegex = new(@"⟨T\d+⟩", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private readonly IReadOnlyList<TranslationTokenReplacement> _replacements;

    internal ProtectedTranslationText(string encodedText, IReadOnlyList<TranslationTokenReplacement> replacements)
    {
        EncodedText = encodedText;
        _replacements = replacements;
    }

    public string EncodedText { get; }

    public int TokenCount => _replacements.Count;

    /// <exception cref="TranslationTokenIntegrityException">
    /// Code token_missing, token_duplicated, token_unexpected or token_order.
    /// </exception>
    public string Restore(string providerText)
    {
        var text = providerText ?? string.Empty;
        var markers = TransportRegex.Matches(text).Select(static match => match.Value).ToArray();
        foreach (var replacement in _replacements)
        {
            var count = markers.Count(marker => marker == replacement.TransportToken);
            if (count == 0)
            {
                throw new TranslationTokenIntegrityException("token_missing", replacement.TransportToken, $"译文缺少格式标记 {replacement.TransportToken}。");
            }

            if (count > 1)
            {
                throw new TranslationTokenIntegrityException("token_duplicated", replacement.TransportToken, $"格式标记 {replacement.TransportToken} 在译文中重复出现。");
            }
        }

        // Every expected token has been found exactly once by now, so any other marker is one the
        // provider added.
        var unexpected = markers.FirstOrDefault(marker => _replacements.All(replacement => replacement.TransportToken != marker));
        if (unexpected is not null)
        {
            throw new TranslationTokenIntegrityException("token_unexpected", unexpected, $"译文含有未知格式标记 {unexpected}。");
        }

        var order = _replacements.OrderBy(static replacement => replacement.Order).Select(static replacement => replacement.TransportToken).ToArray();
        // After the checks above, markers and order have the same length, so Zip compares the
        // whole sequence and names the first token out of place: for a reply "⟨T2⟩ ⟨T1⟩" it
        // reports ⟨T2⟩.
        var misplaced = markers.Zip(order).FirstOrDefault(static pair => pair.First != pair.Second);
        if (misplaced != default)
        {
            throw new TranslationTokenIntegrityException("token_order", misplaced.First, $"格式标记 {misplaced.First} 的顺序与原文不一致。");
        }

        var restored = new StringBuilder(text);
        foreach (var replacement in _replacements)
        {
            // The closing bracket stops ⟨T1⟩ from matching inside ⟨T10⟩, so the replacement order
            // does not matter.
            restored.Replace(replacement.TransportToken, replacement.OriginalText);
        }

        return restored.ToString();
    }

    public TranslationTokenRestoreResult RestoreOrPlainText(string providerText)
    {
        try
        {
            return new TranslationTokenRestoreResult(Restore(providerText), true, string.Empty, string.Empty);
        }
        catch (TranslationTokenIntegrityException exception)
        {
            // The placeholders are dropped here rather than restored; the result reports false
            // along with the failure's code and token.
            return new TranslationTokenRestoreResult(TransportRegex.Replace(providerText ?? string.Empty, string.Empty), false, exception.Code, exception.Token);
        }
    }
}
