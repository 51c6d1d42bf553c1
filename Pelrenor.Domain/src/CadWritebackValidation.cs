/*
 * Checks that target text contains exactly the expected protected-run tokens, in the same order
 * and with no extras, by extracting every bracketed marker with a source-generated regex.
 */
using System.Text.RegularExpressions;

namespace Pelrenor.Domain;

internal static partial class CadWritebackValidation
{
    [GeneratedRegex(@"⟨[A-Z]\d+⟩", RegexOptions.CultureInvariant)]
    private static partial Regex ProtectedMarkerRegex();

    public static bool HasExactProtectedRuns(
        string targetText,
        IReadOnlyList<CadProtectedRun> protectedRuns)
    {
        var expected = protectedRuns.Select(static run => run.Token).ToArray();
        var actual = ProtectedMarkerRegex().Matches(targetText)
            .Cast<Match>()
            .Select(static match => match.Value)
            .ToArray();
        // Ordinal comparison of sequences: expected [⟨A1⟩, ⟨B2⟩] against text holding ⟨B2⟩ before
        // ⟨A1⟩ fails.
        return expected.SequenceEqual(actual, StringComparer.Ordinal);
    }
}
