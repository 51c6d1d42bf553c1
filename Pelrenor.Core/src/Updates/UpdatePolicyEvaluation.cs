namespace Pelrenor.Core.Updates;

/// <summary>
/// What the update policy allows for the running version at one moment. Policy is null when no
/// policy has ever been received; GraceUntilUtc and RemainingDays are set only in GracePeriod.
/// </summary>
public sealed record UpdatePolicyEvaluation(
    UpdateAvailability Availability,
    StableUpdatePolicy? Policy,
    DateTimeOffset? GraceUntilUtc,
    int RemainingDays);

/// <summary>
/// Outcome of one remote refresh. Evaluation is the service's evaluation after the refresh: the
/// new policy's when Updated, the cached one when Failed or Cancelled.
/// </summary>
public sealed record UpdatePolicyRefreshResult(
    UpdatePolicyRefreshStatus Status,
    UpdatePolicyEvaluation Evaluation);
