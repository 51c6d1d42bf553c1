/*
 * Immutable records for recognition captures: a manifest of one capture's size and hash, a stored
 * artifact linking it to a document, operation and revision, a store outcome, and paged catalog
 * listings.
 */
namespace Pelrenor.Application;
public sealed record RecognitionCaptureManifest(
    string CaptureId,
    string RegionId,
    string DrawingIdentity,
    int ByteLength,
    string Sha256);
/// <summary>
/// Record equality compares the Bytes array by reference, so two artifacts with identical contents
/// in separate arrays are not equal.
/// </summary>
public sealed record StoredRecognitionCaptureArtifact(
    string ArtifactId,
    string DocumentId,
    string OperationId,
    string ClientInstanceId,
    long ExpectedDocumentRevision,
    RecognitionCaptureManifest Manifest,
    byte[] Bytes,
    DateTimeOffset StoredAt);
public sealed record RecognitionCaptureStoreResult(
    RecognitionCaptureStoreStatus Status,
    long? CurrentDocumentRevision = null);
public sealed record RecognitionCatalogDocument(
    RecognitionDocumentInfo Document,
    DateTimeOffset CreatedAt,
    int CaptureCount);
public sealed record RecognitionDocumentPage(
    IReadOnlyList<RecognitionCatalogDocument> Items,
    string? NextDocumentId);
public sealed record RecognitionCaptureCatalogItem(
    string ArtifactId,
    RecognitionCaptureManifest Manifest,
    long CaptureDocumentRevision,
    DateTimeOffset StoredAt);
