/*
 * Records one review operation from an in-memory workspace into SQLite, guarded by an optimistic
 * revision check. The method first validates that the workspace's review history holds a coherent
 * batch of entries for the operation id, before touching the database. Inside a single transaction
 * it then compares the stored revision and stops if AnyOperationExistsAsync finds the operation
 * id. Next it writes a header row and one item row per unit, and finally advances the workspace
 * revision. Each conflict rolls back and returns a status together with the revision the store
 * holds; only a full pass commits.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Pelrenor.Application;
using Pelrenor.Domain;

namespace Pelrenor.Infrastructure.LocalStore;

public sealed partial class SqliteLocalStore : IWorkspaceStore, IOperationLedger
{
    public async Task<WorkspaceStoreWriteResult> CommitReviewIfRevisionAsync(
        OperationId operationId,
        Workspace workspace,
        WorkspaceRevision expectedRevision,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        EnsureInitialized();
        // The caller must hand over the workspace already moved exactly one step past
        // expectedRevision; the store does not compute the new revision itself.
        if (workspace.Revision != expectedRevision.Next()) throw new ArgumentException("Committed review must advance revision exactly once.", nameof(workspace));
        var entries = workspace.ReviewHistory.Where(entry => entry.OperationId == operationId).ToArray();
        // The batch must be non-empty and name each unit at most once; a unit appearing twice
        // under the same operation id is rejected.
        if (entries.Length == 0 || entries.Select(entry => entry.UnitId).Distinct().Count() != entries.Length) throw new ArgumentException("Workspace does not contain the requested review operation.", nameof(workspace));
        var first = entries[0];
        // All entries must share one scope, action and timestamp, and the scope's explicit unit
        // list must match the entries in the same order. Because of this, the loop ordinal below
        // equals the unit's position in the scope, and values read from first stand for the whole
        // batch.
        if (entries.Any(entry => entry.Scope != first.Scope || entry.Action != first.Action || entry.CreatedAt != first.CreatedAt) || !first.Scope.ExplicitUnitIds.SequenceEqual(entries.Select(entry => entry.UnitId))) throw new ArgumentException("Review operation scope is inconsistent.", nameof(workspace));
        // Each action kind requires its own payload on every entry, so a batch cannot mix filled
        // and missing candidate ids, decisions or protections.
        if (first.Action == ReviewAction.ApplyCandidate && entries.Any(entry => entry.CandidateId is null)) throw new ArgumentException("Candidate review event payload is inconsistent.", nameof(workspace));
        if (first.Action == ReviewAction.SetReviewDecision && entries.Any(entry => entry.Decision is null)) throw new ArgumentException("Decision review event payload is inconsistent.", nameof(workspace));
        if (first.Action == ReviewAction.SetProtection && entries.Any(entry => entry.Protection is null)) throw new ArgumentException("Protection review event payload is inconsistent.", nameof(workspace));

        // If an exception escapes after this point, the transaction is disposed without a commit,
        // so no partial operation is kept.
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();

        // A null result means there is no row for this workspace id.
        var revision = await ReadWorkspaceRevisionAsync(connection, transaction, workspace.Id, cancellationToken).ConfigureAwait(false);
        if (revision is null)
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return new WorkspaceStoreWriteResult(WorkspaceStoreWriteStatus.NotFound, null);
        }

        if (revision != expectedRevision)
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            // The stored revision is returned so the caller can see how far the store has moved.
            return new WorkspaceStoreWriteResult(WorkspaceStoreWriteStatus.RevisionConflict, revision);
        }

        // This is tested only after the revision matches. A replayed batch whose earlier commit
        // already moved the revision is therefore reported as RevisionConflict, not
        // OperationConflict.
        if (await AnyOperationExistsAsync(connection, transaction, operationId, cancellationToken).ConfigureAwait(false))
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return new WorkspaceStoreWriteResult(WorkspaceStoreWriteStatus.OperationConflict, revision);
        }

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The header row keeps both base and result revisions. Its applied time is the first
            // entry's CreatedAt, which is valid for every entry given the equality check above.
            command.CommandText = "INSERT INTO review_operations(\r\n    operation_id, workspace_id, scope_id, base_revision, created_from,\r\n    scope_created_at_utc, action, applied_at_utc, result_revision)\r\nVALUES (\r\n    $operation_id, $workspace_id, $scope_id, $base_revision, $created_from,\r\n    $scope_created_at_utc, $action, $applied_at_utc, $result_revision);";
            command.Parameters.AddWithValue("$operation_id", operationId.Value);
            command.Parameters.AddWithValue("$workspace_id", workspace.Id.Value);
            command.Parameters.AddWithValue("$scope_id", first.Scope.Id.Value);
            command.Parameters.AddWithValue("$base_revision", expectedRevision.Value);
            command.Parameters.AddWithValue("$created_from", ToStorageValue(first.Scope.CreatedFrom));
            command.Parameters.AddWithValue("$scope_created_at_utc", ToStorageTime(first.Scope.CreatedAt));
            command.Parameters.AddWithValue("$action", ToStorageValue(first.Action));
            command.Parameters.AddWithValue("$applied_at_utc", ToStorageTime(first.CreatedAt));
            command.Parameters.AddWithValue("$result_revision", workspace.Revision.Value);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Each item row is keyed by operation id and carries its ordinal, so reading the rows back
        // in ordinal order reproduces the scope's unit order.
        for (var ordinal = 0; ordinal < entries.Length; ordinal++)
        {
            var entry = entries[ordinal];
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "INSERT INTO review_operation_items(\r\n    operation_id, unit_id, ordinal, candidate_id, candidate_kind,\r\n    source_fingerprint, target_text, source, intent, confidence, qa_json, created_at_utc,\r\n    decision, protection, reason, target_language)\r\nVALUES (\r\n    $operation_id, $unit_id, $ordinal, $candidate_id, $candidate_kind,\r\n    $source_fingerprint, $target_text, $source, $intent, $confidence, $qa_json, $created_at_utc,\r\n    $decision, $protection, $reason, $target_language);";
            command.Parameters.AddWithValue("$operation_id", operationId.Value);
            command.Parameters.AddWithValue("$unit_id", entry.UnitId.Value);
            command.Parameters.AddWithValue("$ordinal", ordinal);
            AddNullable(command, "$candidate_id", entry.CandidateId?.Value);
            var manual = entry.ManualCandidate;
            // The candidate kind is set only for ApplyCandidate: "manual" when the entry carries a
            // ManualCandidate, otherwise "existing"; other actions store NULL. The manual fields
            // below are NULL whenever there is no manual candidate.
            AddNullable(command, "$candidate_kind", first.Action == ReviewAction.ApplyCandidate ? manual is null ? "existing" : "manual" : null);
            command.Parameters.AddWithValue("$source_fingerprint", (object?)manual?.SourceFingerprint ?? DBNull.Value);
            command.Parameters.AddWithValue("$target_text", (object?)manual?.TargetText ?? DBNull.Value);
            command.Parameters.AddWithValue("$target_language", (object?)manual?.TargetLanguage ?? DBNull.Value);
            command.Parameters.AddWithValue("$source", (object?)manual?.Source ?? DBNull.Value);
            command.Parameters.AddWithValue("$intent", (object?)manual?.Intent ?? DBNull.Value);
            // Confidence is bound with an explicit REAL type rather than a type inferred from the
            // value.
            command.Parameters.Add("$confidence", SqliteType.Real).Value = (object?)manual?.Confidence ?? DBNull.Value;
            // QA findings are mapped through ToStoredQaFinding and stored as one JSON array using
            // the StorageJson options.
            command.Parameters.AddWithValue("$qa_json", manual is not null
                ? (object)JsonSerializer.Serialize(manual.QaFindings.Select(ToStoredQaFinding), StorageJson)
                : DBNull.Value);
            command.Parameters.AddWithValue("$created_at_utc", manual is not null ? (object)ToStorageTime(manual.CreatedAt) : DBNull.Value);
            AddNullable(command, "$decision", entry.Decision is null ? null : ToStorageValue(entry.Decision.Value));
            AddNullable(command, "$protection", entry.Protection is null ? null : ToStorageValue(entry.Protection.Value));
            AddNullable(command, "$reason", entry.Reason);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The revision is checked again inside the UPDATE itself, so the row changes only if
            // it still holds expectedRevision at write time.
            command.CommandText = "UPDATE workspaces\r\nSET revision = $new_revision, updated_at_utc = $updated_at_utc\r\nWHERE workspace_id = $workspace_id AND revision = $expected_revision;";
            command.Parameters.AddWithValue("$new_revision", workspace.Revision.Value);
            command.Parameters.AddWithValue("$updated_at_utc", ToStorageTime(DateTimeOffset.UtcNow));
            command.Parameters.AddWithValue("$workspace_id", workspace.Id.Value);
            command.Parameters.AddWithValue("$expected_revision", expectedRevision.Value);
            // Any count other than one means the row no longer matched. The rollback also discards
            // the header and item rows inserted above, and the freshly read revision is reported.
            if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            {
                var current = await ReadWorkspaceRevisionAsync(connection, transaction, workspace.Id, cancellationToken).ConfigureAwait(false);
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                return new WorkspaceStoreWriteResult(WorkspaceStoreWriteStatus.RevisionConflict, current);
            }
        }

        // Commit happens only after the header, every item and the revision update have succeeded,
        // and the result carries the workspace's new revision.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new WorkspaceStoreWriteResult(WorkspaceStoreWriteStatus.Committed, workspace.Revision);
    }
}
