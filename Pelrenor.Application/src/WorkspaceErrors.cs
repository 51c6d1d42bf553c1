using Pelrenor.Domain;

namespace Pelrenor.Application;

/// <summary>
/// Errors shared by the workspace handlers, with the codes the host and the plug-in read.
/// </summary>
internal static class WorkspaceErrors
{
    public static ApplicationError NotFound() =>
        new("workspace.not_found", "Workspace was not found.");

    public static ApplicationError RevisionConflict(WorkspaceRevision? currentRevision) =>
        new(
            "workspace.revision_conflict",
            "Expected workspace revision does not match the current revision.",
            retryable: true,
            currentRevision: currentRevision?.Value);

    public static ApplicationError DuplicateOperation() =>
        new("operation.duplicate", "Operation ID has already been used.");

    public static ApplicationError StoreFailed() =>
        new("store.failed", "Workspace state could not be persisted.", retryable: true);

    /// <summary>
    /// Maps the write statuses every commit can return; null means Committed or Saved.
    /// </summary>
    public static ApplicationError? FromWrite(WorkspaceStoreWriteResult write) => write.Status switch
    {
        WorkspaceStoreWriteStatus.Committed or WorkspaceStoreWriteStatus.Saved => null,
        WorkspaceStoreWriteStatus.NotFound => NotFound(),
        WorkspaceStoreWriteStatus.RevisionConflict => RevisionConflict(write.CurrentRevision),
        WorkspaceStoreWriteStatus.OperationConflict => DuplicateOperation(),
        _ => StoreFailed()
    };

    /// <summary>
    /// The scope's workspace; NotFound without one, and a revision conflict unless the workspace is
    /// at the scope's base revision (a scope is usable only at that revision).
    /// </summary>
    public static async Task<ApplicationResult<Workspace>> LoadScopeAsync(
        IWorkspaceStore store,
        OperationScope scope,
        CancellationToken cancellationToken)
    {
        var workspace = await store.LoadAsync(scope.WorkspaceId, cancellationToken).ConfigureAwait(false);
        if (workspace is null)
        {
            return ApplicationResult<Workspace>.Failure(NotFound());
        }

        return scope.BaseRevision != workspace.Revision
            ? ApplicationResult<Workspace>.Failure(RevisionConflict(workspace.Revision))
            : ApplicationResult<Workspace>.Success(workspace);
    }
}
