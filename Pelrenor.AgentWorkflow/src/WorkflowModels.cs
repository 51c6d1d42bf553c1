/*
 * Declares immutable records that carry a translation workflow's per-unit issues, its final
 * session, outcome and pass counts, its stage-by-stage progress reports, and the input for
 * repairing one unit.
 */
using Pelrenor.Core.Knowledge;
using Pelrenor.Core.Sessions;

namespace Pelrenor.AgentWorkflow;

public sealed record TranslationWorkflowIssue(
    string UnitId,
    string Code,
    string Severity,
    string Message,
    bool IsRepairable,
    bool IsProtectedManual);

public sealed record TranslationWorkflowResult(
    TranslationSession Session,
    TranslationWorkflowOutcome Outcome,
    IReadOnlyList<TranslationWorkflowIssue> Issues,
    int DraftPasses,
    int RepairPasses,
    int ProtectedManualUnits);

/// <summary>
/// Units defaults to null, so a progress report may leave out per-unit snapshots.
/// </summary>
public sealed record TranslationWorkflowProgress(
    string Stage,
    string StageName,
    string Status,
    TimeSpan Elapsed,
    int RepairRound,
    int IssueCount,
    string? Message,
    IReadOnlyList<TranslationStageUnitSnapshot>? Units = null);

public sealed record TranslationRepairItem(
    string UnitId,
    string SourceText,
    string CurrentTargetText,
    IReadOnlyList<QaFinding> Findings,
    IReadOnlyList<GlossaryEntry> GlossaryTerms);
