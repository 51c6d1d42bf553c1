using Microsoft.Data.Sqlite;
using Pelrenor.Application;
using Pelrenor.Domain;

namespace Pelrenor.Infrastructure.LocalStore;

public sealed partial class SqliteLocalStore : IWorkspaceStore, IOperationLedger
{
    /// <summary>
    /// Reads one translation operation with its scope units, in any status.
    /// </summary>
    public async Task<OperationLedgerEntry?> GetOperationAsync(
        OperationId operationId,
        CancellationToken cancellationToken)
    {
        EnsureInitialized();
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // One deferred transaction, so the header and the scope units are read from the same
        // snapshot.
        await using var transaction = connection.BeginTransaction(deferred: true);
        var header = await ReadOperationHeaderAsync(connection, transaction, operationId, cancellationToken)
            .ConfigureAwait(false);
        if (header is null)
        {
            // An unknown id gives null, not an exception.
            return null;
        }

        var unitIds = await ReadScopeUnitsAsync(connection, transaction, operationId, cancellationToken)
            .ConfigureAwait(false);
        return new OperationLedgerEntry(
            header.OperationId,
            OperationScope.Create(
                header.ScopeId,
                header.WorkspaceId,
                header.BaseRevision,
                unitIds,
                header.CreatedFrom,
                header.ScopeCreatedAt),
            header.TargetLanguage,
            header.Status,
            header.StartedAt,
            header.FinishedAt,
            header.ResultRevision,
            header.ErrorCode,
            header.Outcome,
            header.Metrics);
    }

    public async Task<bool> FailOperationAsync(
        OperationId operationId,
        string errorCode,
        DateTimeOffset finishedAt,
        CancellationToken cancellationToken)
    {
        // A failure needs a code; cancellation stores NULL instead.
        ArgumentException.ThrowIfNullOrWhiteSpace(errorCode);
        EnsureInitialized();
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // True only when the named row existed and was still running. False for an unknown
        // operation or one that already ended.
        return await FinishRunningAsync(
            connection,
            operationId,
            OperationExecutionStatus.Failed,
            errorCode,
            finishedAt,
            cancellationToken).ConfigureAwait(false) == 1;
    }

    public async Task<bool> CancelOperationAsync(
        OperationId operationId,
        DateTimeOffset finishedAt,
        CancellationToken cancellationToken)
    {
        EnsureInitialized();
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        return await FinishRunningAsync(
            connection,
            operationId,
            OperationExecutionStatus.Canceled,
            null,
            finishedAt,
            cancellationToken).ConfigureAwait(false) == 1;
    }

    /// <summary>
    /// Ends running operations without a result: the one named, or every running one when
    /// operationId is null. An operation that already ended is left as it is.
    /// </summary>
    private static async Task<int> FinishRunningAsync(
        SqliteConnection connection,
        OperationId? operationId,
        OperationExecutionStatus status,
        string? errorCode,
        DateTimeOffset finishedAt,
        CancellationToken cancellationToken)
    {
        // The status = running condition keeps finished results intact, and a repeated call
        // changes nothing.
        await using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE operations
SET status = $status, finished_at_utc = $finished_at_utc, error_code = $error_code
WHERE status = $running AND ($operation_id IS NULL OR operation_id = $operation_id);
""";
        command.Parameters.AddWithValue("$status", ToStorageValue(status));
        command.Parameters.AddWithValue("$running", ToStorageValue(OperationExecutionStatus.Running));
        command.Parameters.AddWithValue("$finished_at_utc", ToStorageTime(finishedAt));
        AddNullable(command, "$error_code", errorCode);
        // A null id binds NULL, so "$operation_id IS NULL" holds and every running row is
        // finished.
        AddNullable(command, "$operation_id", operationId?.Value);
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
