namespace Pelrenor.Contracts.TranslationWorker;

/// <summary>
/// Wire copy of the host's runtime settings that the worker needs to build and drive its provider.
/// </summary>
public sealed class WorkerRuntimeSettingsDto
{
    public string ProviderId { get; set; } = string.Empty;
    public string ModelId { get; set; } = string.Empty;
    public int RequestTimeoutSeconds { get; set; } = 120;
    public int MaxBatchSize { get; set; } = 32;
    public string DeepSeekThinkingMode { get; set; } = "disabled";
    public int MaxInputTokens { get; set; } = 8_192;
    public int MaxOutputTokens { get; set; } = 4_096;
}

public sealed class WorkerProtectedRunDto
{
    public string Token { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
}

/// <summary>
/// Kind is "glossary", "translation_memory" or "context_memory"; ManagedContentPath is the full path
/// of the verified content file, which the worker rehashes against ContentSha256.
/// </summary>
public sealed class WorkerKnowledgeAssetDto
{
    public string AssetId { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string ContentSha256 { get; set; } = string.Empty;
    public long ContentSizeBytes { get; set; }
    public string ManagedContentPath { get; set; } = string.Empty;
}

public sealed class WorkerQaFindingDto
{
    public string Code { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Kind "translate". Every event the worker writes for it carries the same RequestId and
/// OperationId.
/// </summary>
public sealed class WorkerTranslateRequest : WorkerMessageIdentity
{
    public string RequestId { get; set; } = string.Empty;
    public string OperationId { get; set; } = string.Empty;
    public string SourceLanguage { get; set; } = string.Empty;
    public string TargetLanguage { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string Intent { get; set; } = WorkerTranslationIntents.Translate;
    public DateTimeOffset DeadlineUtc { get; set; }
    public List<WorkerTranslationUnitDto> Units { get; set; } = [];
    public WorkerKnowledgeSnapshotDto KnowledgeSnapshot { get; set; } = new();
}

/// <summary>
/// Kind "cancel": stops the translate request with this RequestId, which then ends with a canceled
/// event carrying Reason.
/// </summary>
public sealed class WorkerCancelRequest : WorkerMessageIdentity
{
    public string RequestId { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}

/// <summary>
/// Base of every event that answers a translate request.
/// </summary>
public class WorkerRequestEvent : WorkerMessageIdentity
{
    public string RequestId { get; set; } = string.Empty;
    public string OperationId { get; set; } = string.Empty;
}
