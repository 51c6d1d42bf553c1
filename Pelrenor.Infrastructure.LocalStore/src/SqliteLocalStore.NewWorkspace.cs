/*
 * Stores a brand-new workspace and its first snapshots inside a single SQLite transaction. The
 * workspace row is inserted with INSERT OR IGNORE, so when SQLite skips the insert the method
 * reads the stored revision, rolls back and reports that the workspace already exists instead of
 * throwing. Otherwise the initial snapshots are written on the same connection and transaction,
 * and one commit makes the row and its snapshots visible together.
 */
namespace Pelrenor.Infrastructure.LocalStore;

using Microsoft.Data.Sqlite;
using Pelrenor.Application;
using Pelrenor.Domain;

public sealed partial class SqliteLocalStore : IWorkspaceStore, IOperationLedger
{
    public async Task<WorkspaceStoreWriteResult> SaveAsync(
        Workspace workspace,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        // Runs before any connection is opened, so the store's setup is in place before the
        // insert.
        EnsureInitialized();
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction =
            connection.BeginTransaction();
        // One captured timestamp feeds both created and updated columns, so a new row starts with
        // the two equal.
        var now = ToStorageTime(DateTimeOffset.UtcNow);
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                """
                INSERT OR IGNORE INTO workspaces(
                    workspace_id, drawing_identity, drawing_instance_id, extracted_at_utc,
                    legacy_translation_skipped_count, revision, created_at_utc, updated_at_utc)
                VALUES (
                    $workspace_id, $drawing_identity, $drawing_instance_id, $extracted_at_utc,
                    $legacy_translation_skipped_count, $revision, $created_at_utc, $updated_at_utc);
                """;
            command.Parameters.AddWithValue("$workspace_id", workspace.Id.Value);
            command.Parameters.AddWithValue("$drawing_identity", workspace.DrawingIdentity);
            command.Parameters.AddWithValue("$drawing_instance_id", workspace.DrawingInstanceId);
            command.Parameters.AddWithValue("$extracted_at_utc", ToStorageTime(workspace.CadDocument.ExtractedAt));
            command.Parameters.AddWithValue(
                "$legacy_translation_skipped_count",
                workspace.CadDocument.LegacyTranslationSkippedCount);
            command.Parameters.AddWithValue("$revision", workspace.Revision.Value);
            command.Parameters.AddWithValue("$created_at_utc", now);
            command.Parameters.AddWithValue("$updated_at_utc", now);
            var rowsAffected = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            // Zero affected rows means SQLite ignored the insert. The stored revision is read
            // inside the still-open transaction before rolling back, so the caller learns what is
            // already saved.
            if (rowsAffected == 0)
            {
                var existingRevision = await ReadWorkspaceRevisionAsync(connection, transaction, workspace.Id, cancellationToken)
                    .ConfigureAwait(false);
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                return new(WorkspaceStoreWriteStatus.WorkspaceAlreadyExists, existingRevision);
            }
        }

        // Snapshots are written only after the workspace row was inserted. If this step throws,
        // the transaction is disposed uncommitted and the row is discarded with it.
        await InsertInitialWorkspaceSnapshotsAsync(
                connection,
                transaction,
                workspace,
                cancellationToken)
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // Reports the revision the caller supplied, since it was stored unchanged.
        return new(WorkspaceStoreWriteStatus.Saved, workspace.Revision);
    }
}
