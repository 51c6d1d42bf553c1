/*
 * Immutable review snapshot of one unit; CurrentCandidateId may be null.
 */
namespace Pelrenor.Domain;

public sealed record WorkspaceReviewState(
    UnitId UnitId,
    CandidateId? CurrentCandidateId,
    ReviewDecision Decision,
    ProtectionPolicy Protection,
    WorkspaceRevision UpdatedRevision);
