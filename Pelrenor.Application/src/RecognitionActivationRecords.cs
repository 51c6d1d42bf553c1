/*
 * Immutable records carry a persisted recognition run: identifiers, the expected document
 * revision, input, configuration and request hashes, worker build, status, timing and artifacts,
 * plus optional init-only settings and source lineage. A write result pairs a status with an
 * optional run.
 */
namespace Pelrenor.Application;

public sealed record StoredRecognitionRun(
    string RunId,
    string DocumentId,
    string OperationId,
    string ClientInstanceId,
    long ExpectedDocumentRevision,
    string CaptureArtifactId,
    string RegionId,
    string MappingId,
    string InputSha256,
    string ConfigSha256,
    string ConfigurationJson,
    string RequestSha256,
    string WorkerBuildId,
    string WorkerManifestSha256,
    string Status,
    string ErrorCode,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    long? ResultDocumentRevision,
    IReadOnlyList<RecognitionRunArtifact> Artifacts)
{
    /// <summary>
    /// Nullable, so an unset value stays distinct from false.
    /// </summary>
    public bool? EnableOcr { get; init; }
    public string ShxInputSha256 { get; init; }
    public string ShxConsoleSha256 { get; init; }
    public string ShxConfigurationJson { get; init; }
    /// <summary>
    /// Any run built without setting Stage gets "local_recognition".
    /// </summary>
    public string Stage { get; init; } = "local_recognition";
    public string SourceRunId { get; init; }
    public string SourceMappingId { get; init; }
    public long? SourceReviewRevision { get; init; }
    public int? TimeoutSeconds { get; init; }
}

/// <summary>
/// Run defaults to null, so a status alone can be returned.
/// </summary>
public sealed record RecognitionRunWriteResult(
    RecognitionRunWriteStatus Status,
    StoredRecognitionRun Run = null);
