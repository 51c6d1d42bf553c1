/*
 * Holds the workflow's outcome values and the snapshot records that stages report as progress.
 * Per-unit details are optional and default to null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Pelrenor.Core.Documents;
using Pelrenor.Core.Knowledge;
using Pelrenor.Core.Sessions;
using Pelrenor.Core.Translation;

namespace Pelrenor.AgentWorkflow;

public enum TranslationWorkflowOutcome
{
    Passed,
    RepairLimitReached,
    NeedsManualReview,
    ProviderFailure
}

/// <summary>
/// RunStageAsync copies RepairRound, IssueCount and Message from this record into each stage's
/// "completed" report.
/// </summary>
public sealed record TranslationStageSnapshot(
    string Stage,
    int RepairRound,
    int IssueCount,
    string Message,
    IReadOnlyList<TranslationStageUnitSnapshot>? Units = null);

public sealed record TranslationStageUnitSnapshot(
    string UnitId,
    string SourceText,
    string NormalizedText,
    string TargetText,
    string TranslationSource,
    string TargetSourceFingerprint,
    IReadOnlyList<QaFinding> QaFindings);
