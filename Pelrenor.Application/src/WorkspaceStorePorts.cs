using Pelrenor.Domain;

namespace Pelrenor.Application;

/// <summary>
/// One status set for every workspace write; the store and the handlers use only these names.
/// </summary>
public enum WorkspaceStoreWriteStatus
{
    Committed,
    Saved,
    WorkspaceAlreadyExists,
    NotFound,
    RevisionConflict,
    OperationConflict,
    OperationNotRunning
}

/// <summary>
/// CurrentRevision is the stored revision where the store knows it, so a conflict can be retried.
/// </summary>
public sealed record WorkspaceStoreWriteResult(
    WorkspaceStoreWriteStatus Status,
    WorkspaceRevision? CurrentRevision = null);

/// <summary>
/// The storage strings are running, completed, failed, canceled and interrupted.
/// </summary>
public enum OperationExecutionStatus
{
    Running,
    Completed,
    Failed,
    Canceled,
    Interrupted
}

public enum OperationStartStatus
{
    Accepted,
    WorkspaceMissing,
    WorkspaceRevisionMismatch,
    DuplicateOperation
}

/// <summary>
/// Workspace persistence. Every commit takes the workspace already advanced in memory and the
/// revision it was loaded at; the store writes only when the stored revision still matches.
/// </summary>
public interface IWorkspaceStore
{
    Task<Workspace?> LoadAsync(WorkspaceId workspaceId, CancellationToken cancellationToken);

    Task<WorkspaceStoreWriteResult> SaveAsync(Workspace workspace, CancellationToken cancellationToken);

    /// <summary>
    /// Records an attached CAD scope: the incoming document and units, as passed to
    /// Workspace.AttachCadScope, at the workspace's new revision.
    /// </summary>
    Task<WorkspaceStoreWriteResult> CommitCadScopeAsync(
        Workspace workspace,
        WorkspaceRevision expectedRevision,
        CadLayoutDocument document,
        IReadOnlyList<TranslationUnit> units,
        CancellationToken cancellationToken);

    Task<WorkspaceStoreWriteResult> CommitCompletedOperationAsync(
        OperationId operationId,
        Workspace workspace,
        WorkspaceRevision expectedRevision,
        CancellationToken cancellationToken);

    Task<WorkspaceStoreWriteResult> CommitReviewIfRevisionAsync(
        OperationId operationId,
        Workspace workspace,
        WorkspaceRevision expectedRevision,
        CancellationToken cancellationToken);

    Task<WorkspaceStoreWriteResult> SaveNewWritebackPlanAsync(
        OperationId operationId,
        Workspace workspace,
        WorkspaceRevision expectedRevision,
        CancellationToken cancellationToken);

    Task<WorkspaceStoreWriteResult> CommitCadWritebackReceiptAsync(
        Workspace workspace,
        WorkspaceRevision expectedRevision,
        OperationId operationId,
        CancellationToken cancellationToken);
}

/// <summary>
/// Ledger of translation operations. An operation starts running and ends completed (through
/// IWorkspaceStore.CommitCompletedOperationAsync), failed, canceled or interrupted.
/// </summary>
public interface IOperationLedger
{
    Task<OperationStartResult> TryStartRunningOperationAsync(
        OperationLedgerEntry operation,
        CancellationToken cancellationToken);

    Task<OperationLedgerEntry?> GetOperationAsync(
        OperationId operationId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns false when the operation is missing or no longer running.
    /// </summary>
    Task<bool> FailOperationAsync(
        OperationId operationId,
        string errorCode,
        DateTimeOffset finishedAt,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns false when the operation is missing or no longer running.
    /// </summary>
    Task<bool> CancelOperationAsync(
        OperationId operationId,
        DateTimeOffset finishedAt,
        CancellationToken cancellationToken);
}
