/*
 * Records the start of a ledger operation in the local SQLite store, but only when its workspace
 * exists, is still at the operation's base revision, and has no operation with the same id. The
 * entry must carry only running-state facts. All checks and inserts share one transaction, so the
 * operation row and its explicit scope units are committed together or not at all. Each outcome
 * comes back as an OperationStartResult, which carries the workspace's current revision when one
 * was read.
 */
using System.Runtime.ExceptionServices;
using Microsoft.Data.Sqlite;
using Pelrenor.Application;
using Pelrenor.Domain;

namespace Pelrenor.Infrastructure.LocalStore;

public sealed partial class SqliteLocalStore :
    IWorkspaceStore,
    IOperationLedger
{
    /// <inheritdoc />
    public async Task<OperationStartResult> TryStartRunningOperationAsync(
        OperationLedgerEntry operation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);

        EnsureInitialized();

        // The caller must pass a fresh entry. Any finish fact, such as a finish time, result
        // revision, error code, outcome or metrics, is rejected before the database is touched.
        if (operation.Status != OperationExecutionStatus.Running ||
            operation.FinishedAt is not null ||
            operation.ResultRevision is not null ||
            operation.ErrorCode is not null ||
            operation.Outcome is not null ||
            operation.Metrics is not null)
        {
            throw new ArgumentException(
                "A new operation must contain only running-state facts.",
                nameof(operation));
        }

        await using var connection = await OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);

        // Each early return rolls this transaction back explicitly. If an exception occurs first,
        // the transaction is disposed without a commit, so SQLite keeps none of the partial
        // inserts.
        await using var transaction = connection.BeginTransaction();

        var currentRevision = await ReadWorkspaceRevisionAsync(
                connection,
                transaction,
                operation.Scope.WorkspaceId,
                cancellationToken)
            .ConfigureAwait(false);

        // A null revision means the workspace has no row, so no revision is returned with this
        // status.
        if (currentRevision is null)
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);

            return new OperationStartResult(
                OperationStartStatus.WorkspaceMissing);
        }

        // This is an optimistic concurrency check. For example, a scope built on revision 5 while
        // the store holds 6 is refused, and 6 is returned so the caller can see the current state.
        if (currentRevision != operation.Scope.BaseRevision)
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);

            return new OperationStartResult(
                OperationStartStatus.WorkspaceRevisionMismatch,
                currentRevision);
        }

        // An existing id is reported as a duplicate rather than overwritten, so a retried start
        // cannot create a second row.
        if (await OperationExistsAsync(
                    connection,
                    transaction,
                    operation.OperationId,
                    cancellationToken)
                .ConfigureAwait(false))
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);

            return new OperationStartResult(
                OperationStartStatus.DuplicateOperation,
                currentRevision);
        }

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The SQL itself writes the status 'running' and NULL finish columns, in line with the
            // guard above.
            command.CommandText =
                """
                INSERT INTO operations(
                    operation_id, workspace_id, scope_id, base_revision, created_from,
                    scope_created_at_utc, target_language, status, started_at_utc,
                    finished_at_utc, result_revision, error_code, outcome, metrics_json)
                VALUES (
                    $operation_id, $workspace_id, $scope_id, $base_revision, $created_from,
                    $scope_created_at_utc, $target_language, 'running', $started_at_utc,
                    NULL, NULL, NULL, NULL, NULL);
                """;
            command.Parameters.AddWithValue("$operation_id", operation.OperationId.Value);
            command.Parameters.AddWithValue("$workspace_id", operation.Scope.WorkspaceId.Value);
            command.Parameters.AddWithValue("$scope_id", operation.Scope.Id.Value);
            command.Parameters.AddWithValue("$base_revision", operation.Scope.BaseRevision.Value);
            command.Parameters.AddWithValue(
                "$created_from",
                ToStorageValue(operation.Scope.CreatedFrom));
            command.Parameters.AddWithValue(
                "$scope_created_at_utc",
                ToStorageTime(operation.Scope.CreatedAt));
            command.Parameters.AddWithValue(
                "$target_language",
                operation.TargetLanguage);
            command.Parameters.AddWithValue(
                "$started_at_utc",
                ToStorageTime(operation.StartedAt));

            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // The loop index becomes the stored ordinal, which keeps the list order: units [a, b, c]
        // are stored as 0, 1, 2. An empty list inserts no unit rows.
        for (var ordinal = 0; ordinal < operation.Scope.ExplicitUnitIds.Count; ordinal++)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                """
                INSERT INTO operation_scope_units(operation_id, unit_id, ordinal)
                VALUES ($operation_id, $unit_id, $ordinal);
                """;
            command.Parameters.AddWithValue("$operation_id", operation.OperationId.Value);
            command.Parameters.AddWithValue(
                "$unit_id",
                operation.Scope.ExplicitUnitIds[ordinal].Value);
            command.Parameters.AddWithValue("$ordinal", ordinal);

            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Committing only after every insert means readers see the operation and its units
        // together.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

        // Here currentRevision is equal to the scope's BaseRevision, because any other value
        // returned earlier.
        return new OperationStartResult(OperationStartStatus.Accepted, currentRevision);
    }
}
