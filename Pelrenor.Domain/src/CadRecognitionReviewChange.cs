/*
 * Describes one review action as a value that can be validated up front and applied later. Each
 * static factory checks its own arguments and fills only the fields its kind needs, and Apply then
 * switches on Kind to call the matching method on a CadRecognitionReview, passing the caller's
 * expected revision through unchanged. Because the constructor is private, these factories are the
 * only way to create an instance, which is what lets Apply treat the fields its kind uses as
 * present.
 */
namespace Pelrenor.Domain;

public sealed class CadRecognitionReviewChange
{
    /// <summary>
    /// Private so that every instance comes from a factory whose checks have already run for its
    /// kind.
    /// </summary>
    private CadRecognitionReviewChange(CadRecognitionReviewChangeKind kind, string? lineId = null, string? text = null,
        string? candidateId = null, bool? excluded = null, IReadOnlyList<string>? lineIds = null, string? newLineId = null,
        CadRecognitionMergeJoin? join = null, IReadOnlyList<CadRecognitionSplitPart>? parts = null,
        IReadOnlyList<string>? acknowledgedIssues = null, DateTimeOffset? confirmedAt = null,
        IReadOnlyList<CadRecognitionIssue>? suggestionIssues = null)
    {
        Kind = kind;
        LineId = lineId;
        Text = text;
        CandidateId = candidateId;
        Excluded = excluded;
        // Collection fields fall back to empty arrays, so Apply never hands a null list to the
        // review methods.
        LineIds = lineIds ?? Array.Empty<string>();
        NewLineId = newLineId;
        Join = join;
        Parts = parts ?? Array.Empty<CadRecognitionSplitPart>();
        AcknowledgedIssues = acknowledgedIssues ?? Array.Empty<string>();
        ConfirmedAt = confirmedAt;
        SuggestionIssues = suggestionIssues ?? Array.Empty<CadRecognitionIssue>();
    }

    public CadRecognitionReviewChangeKind Kind { get; }
    public string? LineId { get; }
    public string? Text { get; }
    public string? CandidateId { get; }
    public bool? Excluded { get; }
    public IReadOnlyList<string> LineIds { get; }
    public string? NewLineId { get; }
    public CadRecognitionMergeJoin? Join { get; }
    public IReadOnlyList<CadRecognitionSplitPart> Parts { get; }
    public IReadOnlyList<string> AcknowledgedIssues { get; }
    public DateTimeOffset? ConfirmedAt { get; }
    public IReadOnlyList<CadRecognitionIssue> SuggestionIssues { get; }

    public static CadRecognitionReviewChange Edit(string lineId, string text)
    {
        CadRecognitionGuard.Id(lineId);
        return new(CadRecognitionReviewChangeKind.Edit, lineId, CadRecognitionGuard.SourceText(text));
    }

    public static CadRecognitionReviewChange Adopt(string lineId, string candidateId)
    {
        CadRecognitionGuard.Id(lineId);
        CadRecognitionGuard.Id(candidateId);
        return new(CadRecognitionReviewChangeKind.Adopt, lineId, candidateId: candidateId);
    }

    public static CadRecognitionReviewChange Exclude(string lineId, bool excluded)
    {
        CadRecognitionGuard.Id(lineId);
        return new(CadRecognitionReviewChangeKind.Exclude, lineId, excluded: excluded);
    }

    /// <summary>
    /// The run id is stored in CandidateId, and Apply passes it on as the candidate argument of
    /// AdoptTextSuggestion; missing issues become an empty list before being checked.
    /// </summary>
    public static CadRecognitionReviewChange AdoptTextSuggestion(
        string lineId, string text, string runId, IEnumerable<CadRecognitionIssue>? issues = null)
    {
        CadRecognitionGuard.Id(lineId); CadRecognitionGuard.Id(runId);
        return new(CadRecognitionReviewChangeKind.AdoptTextSuggestion, lineId, CadRecognitionGuard.SourceText(text),
            runId, suggestionIssues: CadRecognitionGuard.Issues(issues ?? Array.Empty<CadRecognitionIssue>()));
    }

    public static CadRecognitionReviewChange Confirm(string lineId, IEnumerable<string> acknowledgedIssues,
        DateTimeOffset confirmedAt)
    {
        CadRecognitionGuard.Id(lineId);
        // A default DateTimeOffset is rejected, so a confirmation always carries an explicit
        // timestamp.
        if (confirmedAt == default) throw new ArgumentException("Confirmation timestamp is required.", nameof(confirmedAt));
        return new(CadRecognitionReviewChangeKind.Confirm, lineId,
            acknowledgedIssues: CadRecognitionGuard.Ids(acknowledgedIssues, nameof(acknowledgedIssues), false),
            confirmedAt: confirmedAt);
    }

    public static CadRecognitionReviewChange Merge(IEnumerable<string> lineIds, string newLineId,
        CadRecognitionMergeJoin join)
    {
        CadRecognitionGuard.Id(newLineId);
        // Rejects numeric casts to CadRecognitionMergeJoin that match no declared member.
        if (!Enum.IsDefined(join)) throw new ArgumentOutOfRangeException(nameof(join));
        return new(CadRecognitionReviewChangeKind.Merge,
            lineIds: CadRecognitionGuard.Ids(lineIds, nameof(lineIds), true), newLineId: newLineId, join: join);
    }

    public static CadRecognitionReviewChange Split(string lineId, IEnumerable<CadRecognitionSplitPart> parts)
    {
        CadRecognitionGuard.Id(lineId);
        ArgumentNullException.ThrowIfNull(parts);
        // Taking at most 201 items is enough to tell that the limit of 200 is exceeded without
        // enumerating an arbitrarily long sequence.
        var captured = parts.Take(201).ToArray();
        // A split needs between 2 and 200 parts and no null part; for example 1 part or 201 parts
        // both throw.
        if (captured.Length is < 2 or > 200 || captured.Any(x => x is null))
            throw new ArgumentException("Split parts exceed their limit.", nameof(parts));
        // The parts are stored behind a read-only wrapper, so callers cannot change them through
        // Parts.
        return new(CadRecognitionReviewChangeKind.Split, lineId, parts: Array.AsReadOnly(captured));
    }

    /// <summary>
    /// Unlike the other factories there is no separate id check here; the only validation is what
    /// CadRecognitionGuard.Ids applies to the list.
    /// </summary>
    public static CadRecognitionReviewChange Reorder(IEnumerable<string> lineIds)
        => new(CadRecognitionReviewChangeKind.Reorder,
            lineIds: CadRecognitionGuard.Ids(lineIds, nameof(lineIds), false));

    /// <summary>
    /// Dispatches to the review method for this Kind; the null-forgiving operators rely on the
    /// factory having set exactly the fields that kind reads.
    /// </summary>
    public CadRecognitionReview Apply(CadRecognitionReview review, long expectedRevision)
    {
        ArgumentNullException.ThrowIfNull(review);
        return Kind switch
        {
            CadRecognitionReviewChangeKind.Edit => review.EditLine(expectedRevision, LineId!, Text!),
            CadRecognitionReviewChangeKind.Adopt => review.AdoptCandidate(expectedRevision, LineId!, CandidateId!),
            CadRecognitionReviewChangeKind.AdoptTextSuggestion => review.AdoptTextSuggestion(
                expectedRevision, LineId!, Text!, CandidateId!, SuggestionIssues),
            CadRecognitionReviewChangeKind.Exclude => review.SetExcluded(expectedRevision, LineId!, Excluded!.Value),
            CadRecognitionReviewChangeKind.Confirm => review.ConfirmLine(expectedRevision, LineId!,
                AcknowledgedIssues, ConfirmedAt!.Value),
            CadRecognitionReviewChangeKind.Merge => review.MergeLines(expectedRevision, LineIds, NewLineId!, Join!.Value),
            CadRecognitionReviewChangeKind.Split => review.SplitLine(expectedRevision, LineId!, Parts),
            CadRecognitionReviewChangeKind.Reorder => review.ReorderLines(expectedRevision, LineIds),
            _ => throw new InvalidOperationException("Unknown recognition review action.")
        };
    }
}
