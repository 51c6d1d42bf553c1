/*
 * Holds the review state of one recognized text line as an immutable object, so every edit or
 * confirmation returns a new instance. Change makes an edited copy with a higher ContentVersion
 * and no confirmation. Confirm attaches a confirmation and leaves the content as it is.
 */
namespace Pelrenor.Domain;

public sealed class CadRecognitionReviewLine
{
    internal CadRecognitionReviewLine(
        string id,
        string initialText,
        string sourceText,
        CadBounds3 bounds,
        double angleDegrees,
        IReadOnlyList<string> originalLineIds,
        IReadOnlyList<string> candidateIds,
        IReadOnlyList<CadRecognitionIssue> evidenceIssues,
        string? adoptedCandidateId = null,
        long contentVersion = 0,
        bool excluded = false,
        CadRecognitionConfirmation? confirmation = null,
        string? adoptedTextCorrectionRunId = null)
    {
        Id = id;
        InitialText = initialText;
        SourceText = sourceText;
        Bounds = bounds;
        AngleDegrees = angleDegrees;
        OriginalLineIds = originalLineIds;
        CandidateIds = candidateIds;
        EvidenceIssues = evidenceIssues;
        AdoptedCandidateId = adoptedCandidateId;
        ContentVersion = contentVersion;
        Excluded = excluded;
        Confirmation = confirmation;
        AdoptedTextCorrectionRunId = adoptedTextCorrectionRunId;
        // Issues are derived rather than passed in, so each copy made by Change or Confirm
        // recomputes them from its own text.
        Issues = CadRecognitionTextReview.Inspect(initialText, sourceText, evidenceIssues);
    }

    public string Id { get; }
    public string InitialText { get; }
    public string SourceText { get; }
    public CadBounds3 Bounds { get; }
    public double AngleDegrees { get; }
    public IReadOnlyList<string> OriginalLineIds { get; }
    public IReadOnlyList<string> CandidateIds { get; }
    internal IReadOnlyList<CadRecognitionIssue> EvidenceIssues { get; }
    public IReadOnlyList<CadRecognitionIssue> Issues { get; }
    public string? AdoptedCandidateId { get; }
    public string? AdoptedTextCorrectionRunId { get; }
    public long ContentVersion { get; }
    public bool Excluded { get; }
    public CadRecognitionConfirmation? Confirmation { get; }
    /// <summary>
    /// An excluded line counts as unconfirmed even if a confirmation is still attached.
    /// </summary>
    public bool Confirmed => !Excluded && Confirmation is not null;
    /// <summary>
    /// A line feed in the source text marks the line as multi-line; for example "A\nB" gives true.
    /// </summary>
    public bool RequiresMText => SourceText.Contains('\n');

    /// <summary>
    /// Returns a copy whose confirmation is null, so any edit must be confirmed again. The version
    /// increment is checked and throws at long.MaxValue. When suggestionIssues is given, evidence
    /// issues with ids starting "ai-uncertainty-" are replaced by the suggestions, so repeated
    /// suggestions do not pile up.
    /// </summary>
    internal CadRecognitionReviewLine Change(
        string text,
        string candidateId,
        bool excluded,
        string? textCorrectionRunId = null,
        IReadOnlyList<CadRecognitionIssue>? suggestionIssues = null) => new(
            Id,
            InitialText,
            text,
            Bounds,
            AngleDegrees,
            OriginalLineIds,
            CandidateIds,
            suggestionIssues is null
                ? EvidenceIssues
                : CadRecognitionGuard.Issues(EvidenceIssues
                    .Where(x => !x.Id.StartsWith("ai-uncertainty-", StringComparison.Ordinal))
                    .Concat(suggestionIssues)),
            candidateId,
            checked(ContentVersion + 1),
            excluded,
            null,
            textCorrectionRunId);

    /// <summary>
    /// Leaves ContentVersion unchanged, so the confirmation refers to the exact version it was made
    /// for.
    /// </summary>
    internal CadRecognitionReviewLine Confirm(CadRecognitionConfirmation confirmation) => new(
        Id,
        InitialText,
        SourceText,
        Bounds,
        AngleDegrees,
        OriginalLineIds,
        CandidateIds,
        EvidenceIssues,
        AdoptedCandidateId,
        ContentVersion,
        Excluded,
        confirmation,
        AdoptedTextCorrectionRunId);
}
