/*
 * Holds the records and helpers that carry one translation workflow run: the caller's request, an
 * immutable per-round state, a decision that holds either a repair request or a final result, a
 * progress reporter, and static session operations. The session helpers cut a session down to an
 * in-scope subset, merge the changed units back by UnitId, strip re-checkable QA findings from
 * in-scope units, and turn the remaining findings into issues flagged as repairable or protected.
 * Units listed as protected manual IDs still produce issues but are never marked repairable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrenor.Core.Knowledge;
using Pelrenor.Core.Sessions;
using Pelrenor.Core.Translation;

namespace Pelrenor.AgentWorkflow;

/// <summary>
/// UnitIds has no initializer, so it stays null unless the caller sets it. MaxRepairRounds defaults
/// to 2.
/// </summary>
public sealed record TranslationWorkflowRequest(
    TranslationSession Session,
    TranslationKnowledgeBase KnowledgeBase,
    TranslationOptions Options)
{
    public string[]? UnitIds { get; init; }
    public int MaxRepairRounds { get; init; } = 2;
}

internal sealed record TranslationWorkflowState(
    TranslationWorkflowRequest Request,
    TranslationSession Session,
    IReadOnlySet<string> ScopeIds,
    IReadOnlySet<string> ProtectedManualIds,
    int RepairRound,
    int DraftPasses,
    int RepairPasses,
    IReadOnlyList<TranslationWorkflowIssue> Issues)
{
    /// <summary>
    /// Gives a compact summary for logs, for example "scope=3, repair_round=1, issues=2".
    /// </summary>
    public override string ToString()
        => $"scope={ScopeIds.Count}, repair_round={RepairRound}, issues={Issues.Count}";
}

internal sealed record TranslationWorkflowRepairWorkItem(
    TranslationWorkflowState State,
    TranslationRepairRequest Request);

internal sealed class TranslationWorkflowValidationDecision
{
    /// <summary>
    /// The constructor is private, so decisions come only from ForRepair, which leaves Result null,
    /// or ForResult, which leaves RepairRequest null.
    /// </summary>
    private TranslationWorkflowValidationDecision(
        TranslationWorkflowState state,
        TranslationRepairRequest? repairRequest,
        TranslationWorkflowResult? result)
    {
        State = state;
        RepairRequest = repairRequest;
        Result = result;
    }

    public TranslationWorkflowState State { get; }

    public TranslationRepairRequest? RepairRequest { get; }

    public TranslationWorkflowResult? Result { get; }

    public static TranslationWorkflowValidationDecision ForRepair(
        TranslationWorkflowState state,
        TranslationRepairRequest repairRequest) => new(state, repairRequest, null);

    public static TranslationWorkflowValidationDecision ForResult(
        TranslationWorkflowState state,
        TranslationWorkflowResult result) => new(state, null, result);
}

internal sealed class TranslationWorkflowProgressReporter
{
    /// <summary>
    /// Keys are matched ordinally, so stage keys are case-sensitive. An unknown stage is shown
    /// under its raw key.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> StageNames =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["prepare"] = "准备范围与规则",
            ["draft"] = "生成翻译初稿",
            ["validate"] = "运行本地质量检查",
            ["repair"] = "定向修正失败项",
        };

    private readonly IProgress<TranslationWorkflowProgress>? _progress;

    public TranslationWorkflowProgressReporter(IProgress<TranslationWorkflowProgress>? progress)
    {
        _progress = progress;
    }

    public void Report(
        string stage,
        string status,
        TimeSpan elapsed,
        int repairRound,
        int issueCount,
        string message,
        IReadOnlyList<TranslationStageUnitSnapshot>? units = null)
    {
        // When no progress sink was supplied, the report is dropped silently.
        _progress?.Report(new TranslationWorkflowProgress(
            stage,
            GetStageName(stage, repairRound),
            status,
            elapsed,
            repairRound,
            issueCount,
            message,
            units));
    }

    public void ReportSnapshot(TranslationStageSnapshot snapshot, TimeSpan elapsed)
    {
        // Snapshot reports always carry the status "summary" and take their round, issue count,
        // message and units from the snapshot.
        Report(snapshot.Stage, "summary", elapsed, snapshot.RepairRound, snapshot.IssueCount, snapshot.Message, snapshot.Units);
    }

    private static string GetStageName(string stage, int repairRound)
    {
        // A validate stage with repair round 1 or higher gets its own label, so a re-check shows
        // differently from the first check.
        if (string.Equals(stage, "validate", StringComparison.Ordinal) && repairRound > 0)
        {
            return "再次质量检查";
        }

        return StageNames.TryGetValue(stage, out var name) ? name : stage;
    }
}

internal static class TranslationWorkflowSessionOps
{
    /// <summary>
    /// Keeps the session's unit order and drops units whose IDs are not in the set. IDs in the set
    /// that match no unit are ignored.
    /// </summary>
    public static TranslationSession Slice(TranslationSession session, IReadOnlySet<string> unitIds)
        => session with
        {
            Units = session.Units.Where(unit => unitIds.Contains(unit.UnitId)).ToArray(),
        };

    public static TranslationSession Merge(TranslationSession original, TranslationSession changed)
    {
        // ToDictionary throws if the changed session has a duplicate UnitId. Units that exist only
        // in the changed session are not added. For example, original [a, b, c] merged with
        // changed [b'] gives [a, b', c].
        var changedById = changed.Units.ToDictionary(unit => unit.UnitId, StringComparer.Ordinal);
        return original with
        {
            Units = original.Units.Select(unit => changedById.TryGetValue(unit.UnitId, out var changedUnit) ? changedUnit : unit).ToArray(),
        };
    }

    /// <summary>
    /// Only in-scope units lose findings, and only the deterministic codes. Other findings, and
    /// every finding on out-of-scope units, are kept.
    /// </summary>
    public static TranslationSession ClearDeterministicQaFindings(TranslationSession session, IReadOnlySet<string> scopeIds)
        => session with
        {
            Units = session.Units.Select(unit => scopeIds.Contains(unit.UnitId)
                ? unit with { QaFindings = unit.QaFindings.Where(finding => !IsDeterministicQaFinding(finding.Code)).ToArray() }
                : unit).ToArray(),
        };

    /// <summary>
    /// Produces one issue per finding on each in-scope unit. For a protected unit with a high
    /// "placeholder.x" finding, the issue has repairable false and protected true.
    /// </summary>
    public static IReadOnlyList<TranslationWorkflowIssue> BuildIssues(
        TranslationSession session,
        IReadOnlySet<string> scopeIds,
        IReadOnlySet<string> protectedManualIds)
        => session.Units
            .Where(unit => scopeIds.Contains(unit.UnitId))
            .SelectMany(unit => unit.QaFindings.Select(finding => new TranslationWorkflowIssue(
                unit.UnitId,
                finding.Code,
                finding.Severity,
                finding.Message,
                IsRepairable(finding) && !protectedManualIds.Contains(unit.UnitId),
                protectedManualIds.Contains(unit.UnitId))))
            .ToArray();

    public static bool IsSerious(TranslationWorkflowIssue issue)
        => string.Equals(issue.Severity, "blocker", StringComparison.OrdinalIgnoreCase)
            || string.Equals(issue.Severity, "high", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Uses the same code families as IsDeterministicQaFinding but also requires blocker or high
    /// severity, so a medium "terminology.x" finding is not repairable.
    /// </summary>
    private static bool IsRepairable(QaFinding finding)
    {
        if (!string.Equals(finding.Severity, "blocker", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(finding.Severity, "high", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return string.Equals(finding.Code, "translation.empty", StringComparison.OrdinalIgnoreCase)
            || finding.Code.StartsWith("placeholder.", StringComparison.OrdinalIgnoreCase)
            || finding.Code.StartsWith("terminology.", StringComparison.OrdinalIgnoreCase)
            || string.Equals(finding.Code, "layout.overflow_risk", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Has no severity filter, so low-severity findings in these code families are cleared as well.
    /// </summary>
    private static bool IsDeterministicQaFinding(string code)
        => string.Equals(code, "translation.empty", StringComparison.OrdinalIgnoreCase)
            || code.StartsWith("placeholder.", StringComparison.OrdinalIgnoreCase)
            || code.StartsWith("terminology.", StringComparison.OrdinalIgnoreCase)
            || string.Equals(code, "layout.overflow_risk", StringComparison.OrdinalIgnoreCase);
}
