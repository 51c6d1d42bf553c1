using Pelrenor.Domain;

namespace Pelrenor.Application;

/// <summary>
/// Persisted receipt for one browser-owned CAD recognition result.
/// </summary>
/// <example>
/// var receipt = new StoredRecognizedSourceReceipt("document-1", "operation-1", "client-1", clientReceipt, "request-sha-256", DateTimeOffset.UtcNow);
/// </example>
public sealed record StoredRecognizedSourceReceipt(
    string DocumentId,
    string OperationId,
    string ClientInstanceId,
    CadRecognizedSourceReceipt Receipt,
    string RequestSha256,
    DateTimeOffset RegisteredAt);

/// <summary>
/// Result of registering CAD-derived source evidence for client-owned unit review.
/// </summary>
/// <example>
/// var result = new StoredRecognizedSourceAudit(audit, "request-sha-256");
/// </example>
public sealed record StoredRecognizedSourceAudit(
    CadRecognizedSourceAudit Audit,
    string RequestSha256);

/// <summary>
/// Result of registering one current-revision CAD source plan.
/// </summary>
/// <example>
/// var result = new StoredRecognizedSourcePlan(plan, "request-sha-256");
/// </example>
public sealed record StoredRecognizedSourcePlan(
    CadRecognizedSourcePlan Plan,
    string RequestSha256);

/// <summary>
/// Result of registering one current-revision CAD source preview.
/// </summary>
/// <example>
/// var result = new StoredRecognizedSourcePreview(preview, "request-sha-256");
/// </example>
public sealed record StoredRecognizedSourcePreview(
    CadRecognizedSourcePreview Preview,
    string RequestSha256);

/// <summary>
/// Result of recording a language adopted from CAD-derived source preview metadata.
/// </summary>
/// <example>
/// var result = new StoredRecognizedSourceAdoption(adoption, "request-sha-256");
/// </example>
public sealed record StoredRecognizedSourceAdoption(
    CadRecognizedSourceAdoption Adoption,
    string RequestSha256);

/// <summary>
/// Command for recording CAD writeback receipts against a workspace.
/// </summary>
/// <example>
/// var command = new RecordCadWritebackReceiptCommand(workspaceId, revision, receipt);
/// </example>
public sealed record RecordCadWritebackReceiptCommand(
    WorkspaceId WorkspaceId,
    WorkspaceRevision ExpectedRevision,
    CadWritebackReceipt Receipt);

/// <summary>
/// Result of recording CAD writeback receipts.
/// </summary>
/// <example>
/// var result = new RecordCadWritebackReceiptResult(revision, 1, 0, 0);
/// </example>
public sealed record RecordCadWritebackReceiptResult(
    WorkspaceRevision Revision,
    int AppliedCount,
    int SkippedCount,
    int FailedCount);
