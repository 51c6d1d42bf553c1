/*
 * Saves a workspace under optimistic concurrency within one SQLite transaction, keyed by an
 * operation id. It reads the stored revision, checks the operation ledger for a conflicting or
 * already applied operation, and compares revisions. It then replaces the source line markers and
 * upserts the workspace, review history and operation record before committing. Each early exit
 * rolls back and returns a result value, and exceptions raised inside the transaction block become
 * Failed or UnconfirmedCommit results.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Pelrenor.Application;
using Pelrenor.Domain;

namespace Pelrenor.Infrastructure.LocalStore;

public sealed partial class SqliteLocalStore : IWorkspaceStore, IOperationLedger
{
    public async Task<WorkspaceStoreWriteResult> SaveWorkspaceCheckedAsync(
        Workspace workspace,
        WorkspaceRevision expectedRevision,
        OperationId operationId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        // The history is copied to an array once and validated before any connection opens, so an
        // invalid entry throws before database work starts. The same array is written later.
        var reviewHistory = workspace.ReviewHistory.ToArray();
        for (var index = 0; index < reviewHistory.Length; index++)
        {
            ReviewLocalStoreCanonicalJson.Validate(reviewHistory[index]);
        }

        using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        SqliteTransaction? transaction = null;
        // Set only just before the commit; an exception from the commit itself is reported as an
        // unconfirmed commit with that revision instead of a plain failure.
        WorkspaceRevision? rollbackRevision = null;

        try
        {
            transaction = (SqliteTransaction)await connection
                .BeginTransactionAsync(cancellationToken)
                .ConfigureAwait(false);

            var currentRevision = await ReadCurrentRevisionAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);

            // A missing stored revision means the workspace row does not exist, so nothing is
            // written.
            if (currentRevision is not { } persistedRevision)
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                return WorkspaceStoreWriteResult.NotFound();
            }

            var operationConflict = await IsOperationConflictAsync(
                connection,
                transaction,
                workspace.WorkspaceId,
                operationId,
                cancellationToken).ConfigureAwait(false);

            if (operationConflict)
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                return WorkspaceStoreWriteResult.OperationConflict(persistedRevision, operationId);
            }

            // This runs before the revision comparison, so a matching operation returns Unchanged
            // even when the stored revision no longer equals expectedRevision.
            var unchanged = await IsSameOperationAsync(
                connection,
                transaction,
                workspace.WorkspaceId,
                operationId,
                workspace,
                expectedRevision,
                cancellationToken).ConfigureAwait(false);

            if (unchanged)
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                return WorkspaceStoreWriteResult.Unchanged(persistedRevision, operationId);
            }

            // For example, with a stored revision of 5 and an expected revision of 4, the result
            // is RevisionConflict carrying 5.
            if (persistedRevision.Value != expectedRevision.Value)
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                return WorkspaceStoreWriteResult.RevisionConflict(persistedRevision, operationId);
            }

            var nextRevision = persistedRevision.Next();
            // The copy carrying the new revision is what gets persisted and returned to the
            // caller.
            var savedWorkspace = workspace.WithRevision(nextRevision);
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // All markers for the workspace are deleted before being reinserted from the saved
                // segments, so markers for segments that are gone do not remain.
                command.CommandText = "DELETE FROM source_line_marker WHERE workspace_id = $workspace_id;";
                command.Parameters.AddWithValue("$workspace_id", workspace.WorkspaceId.Value);
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            await UpsertWorkspaceAsync(connection, transaction, savedWorkspace, cancellationToken).ConfigureAwait(false);
            await UpsertSourceLineMarkersAsync(
                connection,
                transaction,
                savedWorkspace.WorkspaceId,
                savedWorkspace.SourceSegments,
                cancellationToken).ConfigureAwait(false);
            // This writes the array validated at the top rather than enumerating the history
            // again.
            await UpsertReviewHistoryAsync(
                connection,
                transaction,
                workspace.WorkspaceId,
                reviewHistory,
                cancellationToken).ConfigureAwait(false);
            // The ledger entry records the new revision, the metrics and the last review entry,
            // which is the default value when the history is empty.
            await UpsertOperationAsync(
                connection,
                transaction,
                workspace.WorkspaceId,
                operationId,
                savedWorkspace.Metrics,
                savedWorkspace.ReviewHistory.LastOrDefault(),
                nextRevision,
                cancellationToken).ConfigureAwait(false);

            rollbackRevision = persistedRevision;
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return WorkspaceStoreWriteResult.Saved(savedWorkspace, operationId);
        }
        catch (Exception exception)
        {
            if (rollbackRevision is { } knownRevision)
            {
                // The revision reported is the one read before the save, not nextRevision, because
                // the commit may or may not have taken effect.
                return WorkspaceStoreWriteResult.UnconfirmedCommit(workspace.WorkspaceId, knownRevision, operationId);
            }

            // Reached only when the failure came before the commit; a transaction whose
            // connection is already null is not rolled back again.
            if (transaction?.Connection is not null)
            {
                // CancellationToken.None lets the rollback still run when the failure was itself a
                // cancellation of the caller's token.
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }

            // Only the exception message is kept in the result.
            return WorkspaceStoreWriteResult.Failed(exception.Message);
        }
    }
}
