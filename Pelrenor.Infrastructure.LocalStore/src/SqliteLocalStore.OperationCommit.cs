/*
 * Commits a finished translation operation into local SQLite storage. The supplied workspace and
 * its operation record are checked first. Then, inside one transaction, the code checks the stored
 * workspace revision and the operation row and compares the persisted scope units. If those pass,
 * it advances the workspace revision, inserts the candidates and marks the operation completed.
 * Expected conflicts roll back and return a status result, while mismatches in persisted data
 * throw and leave the transaction uncommitted.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Pelrenor.Application;
using Pelrenor.Domain;

namespace Pelrenor.Infrastructure.LocalStore;

public sealed partial class SqliteLocalStore : IWorkspaceStore, IOperationLedger
{
    /// <inheritdoc />
    public async Task<WorkspaceStoreWriteResult> CommitCompletedOperationAsync(
        OperationId operationId,
        Workspace workspace,
        WorkspaceRevision expectedRevision,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        EnsureInitialized();
        // The workspace must carry exactly the revision that follows expectedRevision, so a commit
        // can never skip or repeat a revision step.
        if (workspace.Revision != expectedRevision.Next())
        {
            throw new ArgumentException("Committed workspace must advance revision exactly once.", nameof(workspace));
        }
        // SingleOrDefault throws if two records share the id and yields null if none does; the
        // null case is rejected just below along with revision mismatches.
        var record = workspace.TranslationOperations.SingleOrDefault(operation => operation.OperationId == operationId);
        if (record is null
            || record.Scope.BaseRevision != expectedRevision
            || record.ResultRevision != workspace.Revision)
        {
            throw new ArgumentException("Workspace does not contain the requested completed operation.", nameof(workspace));
        }

        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        // The revision is read through the same transaction, so later checks and writes act on the
        // state seen here.
        var currentRevision = await ReadWorkspaceRevisionAsync(
                connection,
                transaction,
                workspace.Id,
                cancellationToken)
            .ConfigureAwait(false);
        // A null revision means no workspace row exists, so the result carries no revision.
        if (currentRevision is null)
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return new WorkspaceStoreWriteResult(WorkspaceStoreWriteStatus.NotFound, null);
        }
        if (currentRevision != expectedRevision)
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            // The stored revision is returned so the caller can see how far the workspace has
            // moved.
            return new WorkspaceStoreWriteResult(WorkspaceStoreWriteStatus.RevisionConflict, currentRevision);
        }
        var operation = await ReadOperationHeaderAsync(
                connection,
                transaction,
                operationId,
                cancellationToken)
            .ConfigureAwait(false);
        // A missing row, a non-running status, or a different workspace, base revision or scope
        // all map to the same OperationNotRunning result.
        if (operation is null
            || operation.Status != OperationExecutionStatus.Running
            || operation.WorkspaceId != workspace.Id
            || operation.BaseRevision != expectedRevision
            || operation.ScopeId != record.Scope.Id)
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return new WorkspaceStoreWriteResult(
                WorkspaceStoreWriteStatus.OperationNotRunning,
                currentRevision);
        }
        var storedUnitIds = await ReadScopeUnitsAsync(
                connection,
                transaction,
                operationId,
                cancellationToken)
            .ConfigureAwait(false);
        // SequenceEqual is order-sensitive, so the same units in a different order also count as
        // corruption.
        if (!storedUnitIds.SequenceEqual(record.Scope.ExplicitUnitIds))
        {
            throw new LocalStoreCorruptionException("Persisted operation scope changed before commit.");
        }
        if (record.Candidates.Any(candidate => candidate.TargetLanguage != operation.TargetLanguage))
        {
            throw new LocalStoreCorruptionException("Candidate language does not match its translation operation.");
        }

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The revision predicate makes this a compare-and-swap: if another writer advanced the
            // row, zero rows change and the current revision is re-read for the conflict result.
            command.CommandText =
                """
                UPDATE workspaces
                SET revision = $new_revision, updated_at_utc = $updated_at_utc
                WHERE workspace_id = $workspace_id AND revision = $expected_revision;
                """;
            command.Parameters.AddWithValue("$new_revision", workspace.Revision.Value);
            command.Parameters.AddWithValue("$updated_at_utc", ToStorageTime(DateTimeOffset.UtcNow));
            command.Parameters.AddWithValue("$workspace_id", workspace.Id.Value);
            command.Parameters.AddWithValue("$expected_revision", expectedRevision.Value);
            if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            {
                var observed = await ReadWorkspaceRevisionAsync(
                        connection,
                        transaction,
                        workspace.Id,
                        cancellationToken)
                    .ConfigureAwait(false);
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                return new WorkspaceStoreWriteResult(WorkspaceStoreWriteStatus.RevisionConflict, observed);
            }
        }

        // Candidates are written only after the revision bump succeeds, and they persist only if
        // the final commit runs.
        await InsertCandidatesAsync(
                connection,
                transaction,
                operationId,
                record.Candidates,
                cancellationToken)
            .ConfigureAwait(false);
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The status = 'running' guard means zero affected rows signals the operation changed
            // state after the earlier header check.
            command.CommandText =
                """
                UPDATE operations
                SET status = 'completed', finished_at_utc = $finished_at_utc,
                    result_revision = $result_revision, error_code = NULL,
                    outcome = $outcome, metrics_json = $metrics_json
                WHERE operation_id = $operation_id AND status = 'running';
                """;
            // The finish time comes from the record's CompletedAt, whereas the workspace's
            // updated_at_utc above uses the current clock.
            command.Parameters.AddWithValue("$finished_at_utc", ToStorageTime(record.CompletedAt));
            command.Parameters.AddWithValue("$result_revision", workspace.Revision.Value);
            command.Parameters.AddWithValue("$outcome", ToStorageValue(record.Outcome));
            command.Parameters.AddWithValue("$metrics_json", SerializeMetrics(record.Metrics));
            command.Parameters.AddWithValue("$operation_id", operationId.Value);
            if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            {
                throw new LocalStoreCorruptionException(
                    "Operation stopped running during its commit transaction.");
            }
        }

        // This is the only commit point; every throw above leaves the transaction to be disposed
        // without committing.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new WorkspaceStoreWriteResult(
            WorkspaceStoreWriteStatus.Committed,
            workspace.Revision);
    }
}
