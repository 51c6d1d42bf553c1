/*
 * Declares three review enums, for protection policy, decision and action, each defaulting to its
 * first member.
 */
namespace Pelrenor.Domain;

public enum ProtectionPolicy
{
    None,
    ManualLocked,
    ExcludedFromAuto
}

public enum ReviewDecision
{
    Undecided,
    Approved,
    Rejected,
    Ignored,
    NeedsExpert
}

public enum ReviewAction
{
    ApplyCandidate,
    SetReviewDecision,
    SetProtection
}
