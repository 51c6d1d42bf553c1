namespace Pelrenor.Contracts.Local;

/// <summary>
/// First request of every pipe session; the revision must equal LocalProtocol.CompatibilityRevision.
/// </summary>
public sealed class HelloRequestDto
{
    public int CompatibilityRevision { get; set; }
    public string ClientBuild { get; set; } = string.Empty;
}

/// <summary>
/// HostInstanceId changes with every host start; MaxFrameBytes is at most LocalProtocol.MaxFrameBytes.
/// </summary>
public sealed class HelloResultDto
{
    public int CompatibilityRevision { get; set; }
    public string HostBuild { get; set; } = string.Empty;
    public string HostInstanceId { get; set; } = string.Empty;
    public int MaxFrameBytes { get; set; }
}

public sealed class CancelOperationRequestDto
{
    public string Reason { get; set; } = string.Empty;
}

/// <summary>
/// CancellationRequested is false when no running operation had the id.
/// </summary>
public sealed class CancelOperationResultDto
{
    public bool CancellationRequested { get; set; }
}

/// <summary>
/// A ledger entry as read by get_operation_status. Status is running, completed, failed, canceled
/// or interrupted; an unknown id is answered with the error operation.not_found.
/// </summary>
public sealed class GetOperationStatusResultDto
{
    public string OperationId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string TargetLanguage { get; set; } = string.Empty;
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public long? ResultRevision { get; set; }
    public string? ErrorCode { get; set; }
    public string? Outcome { get; set; }
    public TranslationMetricsDto? Metrics { get; set; }
}

/// <summary>
/// Wire copy of the host's RuntimeSettings. The settings revision travels in the envelope's
/// ExpectedRevision, not here.
/// </summary>
public sealed class RuntimeSettingsDto
{
    public string ProviderId { get; set; } = string.Empty;
    public string ModelId { get; set; } = string.Empty;
    public string DefaultSourceLanguage { get; set; } = string.Empty;
    public string DefaultTargetLanguage { get; set; } = string.Empty;
    public string DefaultDomain { get; set; } = string.Empty;
    public int RequestTimeoutSeconds { get; set; }
    public int MaxBatchSize { get; set; }
    public string DeepSeekThinkingMode { get; set; } = "disabled";
    public int MaxInputTokens { get; set; } = 8_192;
    public int MaxOutputTokens { get; set; } = 4_096;
}

public sealed class SetCredentialRequestDto
{
    public string Name { get; set; } = string.Empty;
    public string Secret { get; set; } = string.Empty;
}

/// <summary>
/// Answer of set, delete and has_credential; never carries the secret. Changed is false for a
/// read and for a write that left the vault as it was.
/// </summary>
public sealed class CredentialStateResultDto
{
    public string Name { get; set; } = string.Empty;
    public bool Exists { get; set; }
    public long Revision { get; set; }
    public bool Changed { get; set; }
}

/// <summary>
/// Blank ids verify the configured provider and model.
/// </summary>
public sealed class VerifyProviderRequestDto
{
    public string ProviderId { get; set; } = string.Empty;
    public string ModelId { get; set; } = string.Empty;
}

public sealed class VerifyProviderResultDto
{
    public string ProviderId { get; set; } = string.Empty;
    public string ModelId { get; set; } = string.Empty;
    public bool Verified { get; set; }
    public string? ErrorCode { get; set; }
}

/// <summary>
/// Kind is one of KnowledgeAssetKinds.
/// </summary>
public sealed class ImportKnowledgeRequestDto
{
    public string SourcePath { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string SourceLanguage { get; set; } = string.Empty;
    public string TargetLanguage { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
}

/// <summary>
/// A null filter matches every asset.
/// </summary>
public sealed class ListKnowledgeRequestDto
{
    public string? Kind { get; set; }
    public string? SourceLanguage { get; set; }
    public string? TargetLanguage { get; set; }
    public string? Domain { get; set; }
}

/// <summary>
/// Wire copy of the host's KnowledgeAsset, without its managed file path.
/// </summary>
public sealed class KnowledgeAssetDto
{
    public string AssetId { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string SourceLanguage { get; set; } = string.Empty;
    public string TargetLanguage { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string ContentSha256 { get; set; } = string.Empty;
    public long ContentSizeBytes { get; set; }
    public string OriginalFileName { get; set; } = string.Empty;
    public DateTimeOffset ImportedAt { get; set; }
}

public sealed class KnowledgeSnapshotAssetDto
{
    public string AssetId { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string ContentSha256 { get; set; } = string.Empty;
    public long ContentSizeBytes { get; set; }
}
