/*
 * Declares the storage ports the application layer works through for recognition documents,
 * reviews, capture artifacts, runs, source plans, generations and previews, plus a read-only
 * catalog and the status enums that writes report. Each store is only an interface, so what a call
 * actually does depends on the implementation supplied. Several writes take an operation id. Most
 * stores pair their writes with a Find…OperationAsync lookup by that id, and the write statuses
 * include AlreadyApplied. Review writes also take expected document and review revisions, and
 * RevisionConflict is one of the possible outcomes.
 */
using Pelrenor.Domain;

namespace Pelrenor.Application;

/// <summary>
/// This enum has six outcomes. It differs from the capture and run status enums by having NoChange
/// where they have CapacityExceeded.
/// </summary>
public enum RecognitionStoreWriteStatus
{
    Written,
    AlreadyApplied,
    NotFound,
    RevisionConflict,
    IdentityConflict,
    NoChange
}

/// <summary>
/// A review is addressed by a document id, a region id and a mapping id. LoadReviewAsync and
/// CommitReviewChangeAsync use the same triple.
/// </summary>
public interface IRecognitionReviewStore
{
    Task<RecognitionDocumentInfo?> GetDocumentAsync(string documentId, CancellationToken cancellationToken);
    /// <summary>
    /// This call takes neither an operation id nor an expected revision. Its outcome is reported
    /// only through the returned write result.
    /// </summary>
    Task<RecognitionStoreWriteResult> CreateDocumentAsync(string documentId, string drawingIdentity, DateTimeOffset createdAt, CancellationToken cancellationToken);
    Task<StoredRecognitionReview?> LoadReviewAsync(string documentId, string regionId, string mappingId, CancellationToken cancellationToken);
    /// <summary>
    /// Unlike CommitReviewChangeAsync, this takes a whole CadRecognitionReview and only the
    /// document's expected revision. It takes no region, mapping or review revision.
    /// </summary>
    Task<RecognitionStoreWriteResult> PutInitialReviewAsync(string documentId, long expectedDocumentRevision, string operationId, CadRecognitionReview review, DateTimeOffset changedAt, CancellationToken cancellationToken);
    /// <summary>
    /// This write takes two expected revisions, one for the document and one for the review, along
    /// with an operation id. The change is a CadRecognitionReviewChange rather than a full review.
    /// </summary>
    Task<RecognitionStoreWriteResult> CommitReviewChangeAsync(string documentId, long expectedDocumentRevision, string regionId, string mappingId, long expectedReviewRevision, string operationId, CadRecognitionReviewChange change, DateTimeOffset changedAt, CancellationToken cancellationToken);
}

/// <summary>
/// This enum has the same six members as RecognitionRunWriteStatus.
/// </summary>
public enum RecognitionCaptureStoreStatus
{
    Written,
    AlreadyApplied,
    NotFound,
    RevisionConflict,
    IdentityConflict,
    CapacityExceeded
}

public interface IRecognitionCaptureArtifactStore
{
    Task<StoredRecognitionCaptureArtifact?> GetCaptureArtifactAsync(string documentId, string artifactId, CancellationToken token);
    /// <summary>
    /// The lookup is keyed by operation id alone, with no document id.
    /// </summary>
    Task<StoredRecognitionCaptureArtifact?> FindCaptureArtifactOperationAsync(string operationId, CancellationToken token);
    Task<RecognitionCaptureStoreResult> PutCaptureArtifactAsync(StoredRecognitionCaptureArtifact artifact, CancellationToken token);
}

public interface IRecognizedSourcePlanStore
{
    Task<StoredRecognizedSourcePlan?> FindSourcePlanOperationAsync(string operationId, CancellationToken token);
    Task<StoredRecognizedSourcePlan?> GetSourcePlanAsync(string documentId, string planId, CancellationToken token);
    Task<IReadOnlyList<StoredRecognizedSourcePlan>> ListSourcePlansAsync(string documentId, CancellationToken token);
    Task<RecognitionStoreWriteResult> PutSourcePlanAsync(StoredRecognizedSourcePlan plan, CancellationToken token);
}

public interface IRecognitionCatalogStore
{
    /// <summary>
    /// Both drawingIdentity and afterDocumentId may be null. A page is requested by the document id
    /// it should start after and a page size, not by an offset.
    /// </summary>
    Task<RecognitionDocumentPage> ListRecognitionDocumentsAsync(
        string? drawingIdentity,
        string? afterDocumentId,
        int pageSize,
        CancellationToken token);

    Task<IReadOnlyList<RecognitionCaptureCatalogItem>> ListRecognitionCapturesAsync(
        string documentId,
        CancellationToken token);
}

public enum RecognitionRunWriteStatus
{
    Written,
    AlreadyApplied,
    NotFound,
    RevisionConflict,
    IdentityConflict,
    CapacityExceeded
}

public interface IRecognitionRunStore
{
    Task<StoredRecognitionRun?> FindRunOperationAsync(string operationId, CancellationToken token);
    Task<StoredRecognitionRun?> GetRunAsync(string documentId, string runId, CancellationToken token);
    Task<IReadOnlyList<StoredRecognitionRun>> ListRunsAsync(string documentId, CancellationToken token);
    /// <summary>
    /// Once BeginRunAsync has been called, the other run calls address the run by document id and
    /// run id. CompleteRunAsync is the only one of them that carries a review, while
    /// CompleteTextCorrectionRunAsync carries artifacts only.
    /// </summary>
    Task<RecognitionRunWriteResult> BeginRunAsync(StoredRecognitionRun run, CancellationToken token);
    Task<RecognitionRunWriteResult> CompleteRunAsync(
        string documentId,
        string runId,
        CadRecognitionReview review,
        IReadOnlyList<RecognitionRunArtifactBytes> artifacts,
        DateTimeOffset finishedAt,
        CancellationToken token);
    Task<RecognitionRunWriteResult> CompleteTextCorrectionRunAsync(
        string documentId,
        string runId,
        IReadOnlyList<RecognitionRunArtifactBytes> artifacts,
        DateTimeOffset finishedAt,
        CancellationToken token);
    /// <summary>
    /// Unlike the two completion calls, this returns the stored run or null instead of a write
    /// result. It takes the failure status as a free string together with an error code.
    /// </summary>
    Task<StoredRecognitionRun?> FailRunAsync(
        string documentId,
        string runId,
        string status,
        string errorCode,
        IReadOnlyList<RecognitionRunArtifactBytes> artifacts,
        DateTimeOffset finishedAt,
        CancellationToken token);
    /// <summary>
    /// Run artifacts are read back by name as raw bytes, and the return type allows null.
    /// </summary>
    Task<byte[]?> ReadRunArtifactAsync(string documentId, string runId, string name, CancellationToken token);
    /// <summary>
    /// This call takes only a timestamp and a token and reports no status.
    /// </summary>
    Task InterruptRunningRunsAsync(DateTimeOffset at, CancellationToken token);
}

/// <summary>
/// Generations, receipts and audits are each reached by document id and generation id, and each can
/// also be found by operation id.
/// </summary>
public interface IRecognizedSourceGenerationStore
{
    Task<StoredRecognizedSourceGeneration?> GetSourceGenerationAsync(string documentId, string generationId, CancellationToken token);
    Task<IReadOnlyList<StoredRecognizedSourceGeneration>> ListSourceGenerationsAsync(string documentId, CancellationToken token);
    Task<StoredRecognizedSourceGeneration?> FindSourceGenerationOperationAsync(string operationId, CancellationToken token);
    Task<StoredRecognizedSourceReceipt?> GetSourceReceiptAsync(string documentId, string generationId, CancellationToken token);
    Task<StoredRecognizedSourceReceipt?> FindSourceReceiptOperationAsync(string operationId, CancellationToken token);
    Task<StoredRecognizedSourceAudit?> FindSourceAuditOperationAsync(string operationId, CancellationToken token);
    Task<IReadOnlyList<StoredRecognizedSourceAudit>> ListSourceAuditsAsync(string documentId, string generationId, CancellationToken token);
    Task<StoredRecognizedSourceAudit?> GetLatestSourceAuditAsync(string documentId, string generationId, CancellationToken token);
    /// <summary>
    /// Besides the value to store, this takes an optional current CadRecognizedSourceMeasurement,
    /// as PutSourceAdoptionAsync also does.
    /// </summary>
    Task<RecognitionStoreWriteResult> PutSourceGenerationAsync(StoredRecognizedSourceGeneration value, CadRecognizedSourceMeasurement? current, CancellationToken token);
    Task<RecognitionStoreWriteResult> PutSourceReceiptAsync(StoredRecognizedSourceReceipt value, CancellationToken token);
    Task<RecognitionStoreWriteResult> PutSourceAuditAsync(StoredRecognizedSourceAudit value, CancellationToken token);
}

/// <summary>
/// Both a preview and its adoption are keyed by document id and preview id.
/// </summary>
public interface IRecognizedSourcePreviewStore
{
    Task<StoredRecognizedSourcePreview?> FindSourcePreviewOperationAsync(string operationId, CancellationToken token);
    Task<StoredRecognizedSourcePreview?> GetSourcePreviewAsync(string documentId, string previewId, CancellationToken token);
    Task<StoredRecognizedSourceAdoption?> FindSourceAdoptionOperationAsync(string operationId, CancellationToken token);
    Task<StoredRecognizedSourceAdoption?> GetSourceAdoptionAsync(string documentId, string previewId, CancellationToken token);
    Task<RecognitionStoreWriteResult> PutSourcePreviewAsync(StoredRecognizedSourcePreview preview, CancellationToken token);
    Task<RecognitionStoreWriteResult> PutSourceAdoptionAsync(StoredRecognizedSourceAdoption adoption, CadRecognizedSourceMeasurement? current, CancellationToken token);
}
