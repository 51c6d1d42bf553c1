/*
 * Compares an original line text with a proposed replacement and turns the differences into issues
 * that block confirmation. The public Inspect validates both texts and calls the internal Inspect
 * with no prior evidence. The internal Inspect adds issues for any change, for changed numbers,
 * identifiers, units, superscripts or symbols, and for unresolved characters. EvidenceIssues
 * gathers the issues already attached to a line and its candidates under new ids scoped to their
 * owner.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Pelrenor.Domain;

/// <summary>Deterministic source inspection for one proposed review replacement.</summary>
public static class CadRecognitionSourceInspection
{
    /// <summary>Returns bounded evidence facts without deciding acceptance or confirmation.</summary>
    public static IReadOnlyList<CadRecognitionIssue> Inspect(string sourceText, string proposedText)
        => CadRecognitionTextReview.Inspect(CadRecognitionGuard.SourceText(sourceText),
            CadRecognitionGuard.SourceText(proposedText), Array.Empty<CadRecognitionIssue>());
}

/// <summary>Text facts about a review replacement that must block confirmation.</summary>
internal static class CadRecognitionTextReview
{
    /// <summary>
    /// Every pattern is built with this timeout, so a pathological input throws
    /// RegexMatchTimeoutException instead of running unbounded.
    /// </summary>
    private static readonly TimeSpan RegexLimit = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Matches signed decimals with either separator and an optional exponent, for example "3,5"
    /// and "-2.1e3" each as a single number.
    /// </summary>
    private static readonly Regex Numbers = Pattern(@"[+\-−]?\d+(?:[.,]\d+)?(?:[eE][+\-]?\d+)?");
    /// <summary>
    /// Both lookaheads require at least one letter and one digit, so "M10" or "A-12" match while
    /// "ABC" and "123" do not.
    /// </summary>
    private static readonly Regex Identifiers = Pattern(
        @"\b(?=[\p{L}\d._/-]*\p{L})(?=[\p{L}\d._/-]*\d)[\p{L}\d]+(?:[._/-][\p{L}\d]+)*\b");
    /// <summary>
    /// The letter lookarounds keep units from matching inside words: "5m" yields "m", but "mmHg"
    /// yields nothing.
    /// </summary>
    private static readonly Regex Units = Pattern(
        @"(?<!\p{L})(?:mm|cm|km|m|MPa|kPa|Pa|kN|N|kg|g|t|s|h|V|kV|A|kW|W|Hz)(?!\p{L})|[%‰℃°]");
    private static readonly Regex Superscripts = Pattern(@"[⁰¹²³⁴⁵⁶⁷⁸⁹⁺⁻⁽⁾₀₁₂₃₄₅₆₇₈₉]+|\^[+\-]?\d+");
    private static readonly Regex Symbols = Pattern(@"[\p{S}∅Øø°±≤≥≈≠×÷%‰℃]+|[.,](?=\d)");

    internal static string Hash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    internal static IReadOnlyList<CadRecognitionIssue> Inspect(
        string initialText, string finalText, IEnumerable<CadRecognitionIssue> evidence)
    {
        // Starts from the supplied evidence so new findings are appended after it.
        var issues = evidence.ToList();
        if (initialText != finalText)
            Add("content-changed", CadRecognitionIssueKind.ContentChanged, "Final source differs from the original line proposal.");
        AddIfChanged(Numbers, "number-changed", CadRecognitionIssueKind.NumberChanged, "Number or decimal content changed.");
        AddIfChanged(Identifiers, "identifier-changed", CadRecognitionIssueKind.IdentifierChanged, "Alphanumeric identifier content changed.");
        AddIfChanged(Units, "unit-changed", CadRecognitionIssueKind.UnitChanged, "Engineering unit content changed.");
        AddIfChanged(Superscripts, "superscript-changed", CadRecognitionIssueKind.SuperscriptChanged, "Superscript or subscript content changed.");
        AddIfChanged(Symbols, "symbol-changed", CadRecognitionIssueKind.SymbolChanged, "Special symbol content changed.");
        if (finalText.Contains('�') || finalText.Contains("⟦UNK⟧", StringComparison.Ordinal))
            Add("unknown-character", CadRecognitionIssueKind.UnknownCharacter, "Replace unresolved characters before confirming source.");
        return CadRecognitionGuard.Issues(issues);

        void Add(string id, CadRecognitionIssueKind kind, string reason)
            => issues.Add(CadRecognitionIssue.Create("review-" + id, kind, reason));
        void AddIfChanged(Regex pattern, string id, CadRecognitionIssueKind kind, string reason)
        {
            // Compares the ordered sequences of matched text, so reordering also counts as a
            // change: "M10 x 20" to "M20 x 10" gives numbers 10,20 versus 20,10.
            if (!pattern.Matches(initialText).Select(m => m.Value)
                .SequenceEqual(pattern.Matches(finalText).Select(m => m.Value), StringComparer.Ordinal)) Add(id, kind, reason);
        }
    }

    internal static IReadOnlyList<CadRecognitionIssue> EvidenceIssues(
        CadRecognitionVisualLine line, IReadOnlyDictionary<string, CadRecognitionCandidate> candidates)
    {
        // Each issue is re-identified by its owner, so the same issue id on two different owners
        // stays distinct.
        var issues = line.Issues.Select(x => Scoped("line/" + line.Id, x)).ToList();
        foreach (var id in line.CandidateIds)
            issues.AddRange(candidates[id].Issues.Select(x => Scoped("candidate/" + id, x)));
        // Duplicates are removed by the scoped id, keeping the first occurrence.
        return CadRecognitionGuard.Issues(issues.DistinctBy(x => x.Id));
    }

    /// <summary>
    /// The owner and the issue id are joined with a NUL and hashed, and an unknown character found
    /// in evidence is reported as uncertainty rather than as unknown-character.
    /// </summary>
    private static CadRecognitionIssue Scoped(string ownerId, CadRecognitionIssue issue) =>
        CadRecognitionIssue.Create("evidence-" + Hash(ownerId + "\0" + issue.Id),
            issue.Kind == CadRecognitionIssueKind.UnknownCharacter ? CadRecognitionIssueKind.Uncertainty : issue.Kind,
            issue.Reason);

    private static Regex Pattern(string pattern) =>
        new(pattern, RegexOptions.CultureInvariant, RegexLimit);
}
