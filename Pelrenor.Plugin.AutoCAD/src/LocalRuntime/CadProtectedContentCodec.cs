/*
 * Hides parts of CAD text that must survive translation unchanged behind numbered marker tokens,
 * then puts them back. Extract replaces dimension measurement placeholders with D tokens and MText
 * formatting codes and braces with F tokens, records each original in a run and turns paragraph
 * breaks into newlines. TryRestore accepts a translated text only if its tokens match the runs in
 * order, then reverses both steps.
 */
using System.Text.RegularExpressions;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

internal static class CadProtectedContentCodec
{
    /// <summary>
    /// Matches an argument code up to ';', a bare one-letter code, or a brace. The toggles K, L and O
    /// take no argument, so only the bare form matches them. P is excluded from both code forms, so
    /// paragraph breaks are left for the newline conversion below.
    /// </summary>
    private static readonly Regex MTextFormatRegex = new(
        @"(\\[A-JMNQ-Za-jmnp-z][^;{}]+;|\\[A-OQ-Za-oq-z]|[{}])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Finds tokens in a translated text so their order can be compared with the runs.
    /// </summary>
    private static readonly Regex MarkerRegex = new(
        @"⟨[A-Z]\d+⟩",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex DimensionMeasurementRegex = new(
        "<>",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static CadProtectedText Extract(string objectType, string rawText)
    {
        ArgumentNullException.ThrowIfNull(rawText);
        var runs = new List<CadProtectedRunDto>();
        var protectedText = rawText;

        // Dimension text gets its measurement placeholders tokenized first, then also goes through
        // the MText format pass below.
        if (string.Equals(objectType, "Dimension", StringComparison.Ordinal))
        {
            var dimensionIndex = 0;
            protectedText = DimensionMeasurementRegex.Replace(
                protectedText,
                _ =>
                {
                    var token = $"⟨D{++dimensionIndex}⟩";
                    runs.Add(new CadProtectedRunDto
                    {
                        Token = token,
                        Kind = "dimension_measurement",
                        OriginalText = "<>"
                    });
                    return token;
                });
        }

        if (string.Equals(objectType, "MText", StringComparison.Ordinal) ||
            string.Equals(objectType, "Dimension", StringComparison.Ordinal))
        {
            var formatIndex = 0;
            // Example: "{\fArial;Hi}\PNext" becomes "⟨F1⟩⟨F2⟩Hi⟨F3⟩\nNext", with runs "{",
            // "\fArial;" and "}".
            protectedText = MTextFormatRegex.Replace(
                protectedText,
                match =>
                {
                    var token = $"⟨F{++formatIndex}⟩";
                    runs.Add(new CadProtectedRunDto
                    {
                        Token = token,
                        Kind = "mtext_format",
                        OriginalText = match.Value
                    });
                    return token;
                });
            protectedText = protectedText.Replace(@"\P", "\n");
        }

        // Sorted by position so D and F runs follow text order, which TryRestore's token-order
        // comparison relies on.
        var orderedRuns = runs
            .OrderBy(run => protectedText.IndexOf(run.Token, StringComparison.Ordinal))
            .ToList();
        return new CadProtectedText(protectedText, orderedRuns);
    }

    public static bool TryRestore(
        string objectType,
        string targetText,
        IReadOnlyList<CadProtectedRunDto> protectedRuns,
        out string restored)
    {
        restored = string.Empty;
        if (targetText is null || protectedRuns is null)
        {
            return false;
        }

        var tokens = protectedRuns.Select(run => run.Token).ToArray();
        var markers = MarkerRegex.Matches(targetText).Cast<Match>().Select(match => match.Value).ToArray();
        // Every token must appear exactly once and in run order; a dropped, duplicated or
        // reordered token rejects the text.
        if (!tokens.SequenceEqual(markers, StringComparer.Ordinal))
        {
            return false;
        }

        var effectiveText = targetText;
        if (string.Equals(objectType, "MText", StringComparison.Ordinal) ||
            string.Equals(objectType, "Dimension", StringComparison.Ordinal))
        {
            // CRLF and lone CR are normalized first so each line break becomes exactly one \P.
            effectiveText = effectiveText
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Replace("\n", @"\P");
        }

        foreach (var run in protectedRuns)
        {
            // Newlines were converted before this step, so the restored original text of each run
            // is not altered.
            effectiveText = effectiveText.Replace(run.Token, run.OriginalText);
        }

        restored = effectiveText;
        return true;
    }
}
