namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

/// <summary>
/// Written by TW_DEV_CAD_VERTICAL_SLICE after a writeback and read by TW_DEV_CAD_PERSISTED_VERIFY
/// once the output drawing is reopened: what the saved DWG must contain. Serialized with
/// LocalJson.Options (snake_case).
/// </summary>
internal sealed class CadPersistedVerificationManifest
{
    public int SchemaVersion { get; set; } = 1;
    public string OutputDwgPath { get; set; } = string.Empty;
    public string OperationId { get; set; } = string.Empty;
    public string WorkspaceId { get; set; } = string.Empty;
    public string ScopeId { get; set; } = string.Empty;
    public string PlanHash { get; set; } = string.Empty;
    public string DrawingIdentity { get; set; } = string.Empty;
    public string DrawingInstanceId { get; set; } = string.Empty;
    public string TargetLanguage { get; set; } = string.Empty;
    public string TargetLayer { get; set; } = string.Empty;
    public long PlanRevision { get; set; }
    public long ReceiptRevision { get; set; }
    public int ExpectedSourceCount { get; set; }
    public List<CadPersistedVerificationItem> Items { get; set; } = [];
}

/// <summary>
/// One written unit: its source object and the target clone the receipt reported.
/// </summary>
internal sealed class CadPersistedVerificationItem
{
    public string UnitId { get; set; } = string.Empty;
    public string SourceHandle { get; set; } = string.Empty;
    public string SourceObjectType { get; set; } = string.Empty;
    public string SourceFingerprint { get; set; } = string.Empty;
    public string TargetHandle { get; set; } = string.Empty;
    public string TargetLayer { get; set; } = string.Empty;
}

/// <summary>
/// Mutable result of one persisted verification, filled in as the checks run and written as JSON
/// even when the command fails early.
/// </summary>
internal sealed class CadPersistedVerificationResult
{
    public bool Success { get; set; }
    public string ResultPath { get; set; } = string.Empty;
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset FinishedAt { get; set; }
    public string HostMode { get; set; } = string.Empty;
    public bool UiInitializationSkipped { get; set; }
    public bool LegacyQuickConfigInitializationAttempted { get; set; }
    public string OutputDwgPath { get; set; } = string.Empty;
    public string OperationId { get; set; } = string.Empty;
    public string PlanHash { get; set; } = string.Empty;
    public int ExpectedItemCount { get; set; }
    public int CheckedItemCount { get; set; }
    public int MetadataCount { get; set; }
    public int SourceCheckedCount { get; set; }
    public int SourceMutationCount { get; set; }
    public int MismatchCount { get; set; }
    public List<string> MismatchCodes { get; set; } = [];
    public List<string> TargetHandles { get; set; } = [];
}
