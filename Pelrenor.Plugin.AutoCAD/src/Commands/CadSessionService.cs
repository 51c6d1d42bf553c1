/*
 * Declares two data carriers for a CAD command path and has no behavior of its own.
 * CadWritableSelection groups a drawing identity, an operation lease, an extraction result and the
 * seed units built from it, so they can be handed on as one value. CadVerticalSliceResult is a
 * mutable bag of revisions, identifiers, counts and timestamps that callers fill in field by
 * field. Nothing here computes, checks or cross-links its values; every total, flag and
 * before/after pair must be set by the code that uses it.
 */
using Pelrenor.Contracts.Local;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;

namespace Pelrenor.Plugin.AutoCAD.Commands;

/// <summary>
/// Positional record, so two selections are equal only when all four members are equal, and the
/// unit list is compared by reference rather than by its contents.
/// </summary>
internal sealed record CadWritableSelection(
    string DrawingIdentity,
    CadDocumentOperationLease Lease,
    CadSnapshotExtractionResult Extraction,
    IReadOnlyList<WorkspaceUnitSeedDto> Units);

/// <summary>
/// Members have public setters and sensible empty defaults, so a partly filled instance stays
/// readable when a run stops early.
/// </summary>
internal sealed class CadVerticalSliceResult
{
    /// <summary>
    /// Starts at 7 unless a caller overrides it; a reader can use it to tell which layout of this
    /// class produced a stored result.
    /// </summary>
    public int SchemaVersion { get; set; } = 7;
    public bool Success { get; set; }
    public bool CanceledBeforeWriteback { get; set; }
    /// <summary>
    /// Text members default to empty, not null, so code reading them needs no null checks.
    /// </summary>
    public string ErrorCode { get; set; } = string.Empty;
    public string ErrorType { get; set; } = string.Empty;
    public string HostBuild { get; set; } = string.Empty;
    public string HostInstanceId { get; set; } = string.Empty;
    public string WorkspaceId { get; set; } = string.Empty;
    public string DrawingIdentity { get; set; } = string.Empty;
    public string DrawingInstanceId { get; set; } = string.Empty;
    public string HeadlessMode { get; set; } = string.Empty;
    public bool UiInitializationSkipped { get; set; }
    public bool LegacyQuickConfigInitializationAttempted { get; set; }
    public long CreatedRevision { get; set; }
    public long TranslationRevision { get; set; }
    /// <summary>
    /// The only nullable revision, so null can record that no shortening revision was produced,
    /// while the other revisions read 0 when unset.
    /// </summary>
    public long? ShorteningRevision { get; set; }
    public long LayoutRevision { get; set; }
    public long LayoutDecisionRevision { get; set; }
    public long PlanRevision { get; set; }
    public long ReceiptRevision { get; set; }
    public string PlanHash { get; set; } = string.Empty;
    public int ExtractedSourceCount { get; set; }
    public int WritebackUnitCount { get; set; }
    public int CandidateCount { get; set; }
    public int ExplicitUnitCount { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can add IDs without creating it first; ExplicitUnitCount
    /// is separate and is not kept in step with it.
    /// </summary>
    public List<string> ExplicitUnitIds { get; set; } = [];
    /// <summary>
    /// The ordinal comparer makes keys case-sensitive: "Line" and "LINE" are counted as two
    /// different types.
    /// </summary>
    public Dictionary<string, int> SourceObjectTypeCounts { get; set; } = new(StringComparer.Ordinal);
    public string WritebackOperationId { get; set; } = string.Empty;
    public string WritebackScopeId { get; set; } = string.Empty;
    public string TranslationScopeId { get; set; } = string.Empty;
    public string ShorteningScopeId { get; set; } = string.Empty;
    public string TargetLanguage { get; set; } = string.Empty;
    public string TargetLayer { get; set; } = string.Empty;
    public int ShorteningRequestedCount { get; set; }
    public int ShorteningCandidateCount { get; set; }
    public int LayoutProbePassCount { get; set; }
    public int InitialLayoutCandidateCount { get; set; }
    public int InitialLayoutProbeCount { get; set; }
    public int InitialLayoutPreviewReadyCount { get; set; }
    public int InitialLayoutShorterRequiredCount { get; set; }
    public int InitialLayoutManualRequiredCount { get; set; }
    public int InitialLayoutSourceLocalCollisionCount { get; set; }
    public int LayoutCandidateSetCount { get; set; }
    public int LayoutCandidateCount { get; set; }
    public int LayoutProbeCount { get; set; }
    public int LayoutMeasurementFailedCount { get; set; }
    public int LayoutFitEvidenceCount { get; set; }
    public int LayoutHardRegionProbeCount { get; set; }
    public int LayoutTableCellProbeCount { get; set; }
    public int LayoutSourceLocalCollisionCount { get; set; }
    public int LayoutCollisionCount { get; set; }
    public int LayoutPreviewReadyCount { get; set; }
    public int LayoutRecommendedHardRegionCount { get; set; }
    public int LayoutRecommendedTableCellCount { get; set; }
    public int LayoutShorterRequiredCount { get; set; }
    public int LayoutManualRequiredCount { get; set; }
    /// <summary>
    /// Stored as its own value and not derived from the before/after pairs below, so the caller
    /// must keep it consistent with them.
    /// </summary>
    public bool LayoutProbeStateUnchanged { get; set; }
    public int LayoutProbeDbModBefore { get; set; }
    public int LayoutProbeDbModAfter { get; set; }
    public int LayoutProbeEntityCountBefore { get; set; }
    public int LayoutProbeEntityCountAfter { get; set; }
    public int LayoutProbeLayerCountBefore { get; set; }
    public int LayoutProbeLayerCountAfter { get; set; }
    public int LayoutProbeMetadataCountBefore { get; set; }
    public int LayoutProbeMetadataCountAfter { get; set; }
    public int AdoptedPlanItemCount { get; set; }
    public int AppliedCount { get; set; }
    public int FailedCount { get; set; }
    public int SourceMutationCount { get; set; }
    public string ReceiptOperationId { get; set; } = string.Empty;
    public string ReceiptPlanHash { get; set; } = string.Empty;
    public string SourceSnapshotFingerprint { get; set; } = string.Empty;
    public string PersistedManifestPath { get; set; } = string.Empty;
    /// <summary>
    /// Receipt counts sit beside AppliedCount and FailedCount without any link, so the two sets can
    /// be compared to check a receipt against what was applied.
    /// </summary>
    public int ReceiptAppliedCount { get; set; }
    public int ReceiptFailedCount { get; set; }
    public int ReceiptSourceUnchangedCount { get; set; }
    public int ReceiptTargetHandleCount { get; set; }
    public bool FaultProbePassed { get; set; }
    public int FaultProbeFailedCount { get; set; }
    public int FaultProbeSourceMutationCount { get; set; }
    public int FaultProbeResidualTargetCount { get; set; }
    public int LegacyTranslationSkippedCount { get; set; }
    public int UnsupportedSkippedCount { get; set; }
    /// <summary>
    /// If never set, both timestamps keep the DateTimeOffset default, so an unset value can be told
    /// apart from a real run time.
    /// </summary>
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset FinishedAt { get; set; }
    public string ResultPath { get; set; } = string.Empty;
}
