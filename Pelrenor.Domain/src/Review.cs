/*
 * Describes review choices for translation units and the log of applied review actions, and seeds
 * each unit's starting review state. A CandidateSelection carries either an existing candidate id
 * or a manual candidate, and its two factories fill one and leave the other null.
 */
using System.Collections.ObjectModel;

namespace Pelrenor.Domain;

public sealed record CandidateSelection(
    UnitId UnitId,
    CandidateId? ExistingCandidateId,
    TranslationCandidate? ManualCandidate)
{
    public static CandidateSelection Existing(UnitId unitId, CandidateId candidateId)
        => new(unitId, candidateId, null);

    /// <summary>
    /// The unit id comes from the candidate itself, so a selection built here always matches the
    /// candidate's unit.
    /// </summary>
    public static CandidateSelection Manual(TranslationCandidate candidate)
        => new(candidate.UnitId, null, candidate);
}

public sealed record ReviewDecisionSelection(
    UnitId UnitId,
    ReviewDecision Decision,
    string Reason);

public sealed record ProtectionSelection(
    UnitId UnitId,
    ProtectionPolicy Protection);

public sealed record ReviewHistoryEntry(
    OperationId OperationId,
    OperationScope Scope,
    ReviewAction Action,
    UnitId UnitId,
    CandidateId? CandidateId,
    TranslationCandidate? ManualCandidate,
    ReviewDecision? Decision,
    string? Reason,
    ProtectionPolicy? Protection,
    WorkspaceRevision ResultRevision,
    DateTimeOffset CreatedAt);

internal static class ReviewStateDefaults
{
    /// <summary>
    /// Yields one Undecided, unprotected state at revision 1 per unit, in input order; ToArray
    /// copies once, so later changes to the source are not seen.
    /// </summary>
    public static IReadOnlyList<WorkspaceReviewState> Create(IEnumerable<TranslationUnit> units)
        => new ReadOnlyCollection<WorkspaceReviewState>(units.Select(unit => new WorkspaceReviewState(
            unit.Id,
            null,
            ReviewDecision.Undecided,
            ProtectionPolicy.None,
            WorkspaceRevision.From(1))).ToArray());
}
