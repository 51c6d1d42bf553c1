using System.Text.Json;
using Microsoft.Data.Sqlite;
using Pelrenor.Application;
using Pelrenor.Domain;

namespace Pelrenor.Infrastructure.LocalStore;

public sealed partial class SqliteLocalStore : IWorkspaceStore, IOperationLedger
{
    /// <summary>
    /// Column list shared by cad_sources and cad_scope_source_snapshots, in the order ReadCadSource
    /// reads.
    /// </summary>
    private const string CadSourceColumns = """
source_id, object_handle, object_type, space, layout_name, owner_handle, layer_name,
layer_locked, layer_visible, raw_text, normalized_text, source_fingerprint, anchor_json,
rotation, normal_json, bounds_json, style_json, mtext_width, protected_runs_json, extracted_at_utc
""";

    /// <summary>
    /// Rebuilds the workspace from its stored events; null when the workspace does not exist.
    /// </summary>
    public Task<Workspace?> LoadAsync(WorkspaceId workspaceId, CancellationToken cancellationToken) =>
        LoadCoreAsync(workspaceId, cancellationToken);

    /// <summary>
    /// Records an attached scope as a cad_scope_events row plus snapshots of the incoming sources
    /// and units, which LoadAsync replays through Workspace.AttachCadScope at that revision.
    /// </summary>
    public async Task<WorkspaceStoreWriteResult> CommitCadScopeAsync(
        Workspace workspace,
        WorkspaceRevision expectedRevision,
        CadLayoutDocument document,
        IReadOnlyList<TranslationUnit> units,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(units);
        EnsureInitialized();
        // The workspace arrives already advanced by one revision. A mismatch here is a caller
        // error, while a stale store is reported as a result below.
        if (workspace.Revision != expectedRevision.Next())
        {
            throw new ArgumentException("Committed CAD scope must advance revision exactly once.", nameof(workspace));
        }

        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // Not deferred, so the write lock is held from BEGIN, and no other writer can change the
        // revision between the read and the update.
        await using var transaction = connection.BeginTransaction();
        var revision = await ReadWorkspaceRevisionAsync(connection, transaction, workspace.Id, cancellationToken)
            .ConfigureAwait(false);
        if (revision is null)
        {
            // Nothing is written on NotFound or RevisionConflict; the conflict result carries the
            // stored revision.
            return new WorkspaceStoreWriteResult(WorkspaceStoreWriteStatus.NotFound);
        }

        if (revision != expectedRevision)
        {
            return new WorkspaceStoreWriteResult(WorkspaceStoreWriteStatus.RevisionConflict, revision);
        }

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO cad_scope_events(
    workspace_id, revision, instance_id, extracted_at_utc, legacy_translation_skipped_count)
VALUES ($workspace_id, $revision, $instance_id, $extracted_at_utc, $legacy_translation_skipped_count);
""";
            command.Parameters.AddWithValue("$workspace_id", workspace.Id.Value);
            // The event is keyed by the new revision, the same one the snapshots below use, so
            // LoadAsync can replay them together.
            command.Parameters.AddWithValue("$revision", workspace.Revision.Value);
            command.Parameters.AddWithValue("$instance_id", document.DrawingInstanceId);
            command.Parameters.AddWithValue("$extracted_at_utc", ToStorageTime(document.ExtractedAt));
            command.Parameters.AddWithValue(
                "$legacy_translation_skipped_count",
                document.LegacyTranslationSkippedCount);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await InsertSnapshotsAsync(
            connection,
            transaction,
            workspace.Id,
            workspace.Revision.Value,
            document.Sources,
            units,
            cancellationToken).ConfigureAwait(false);
        // The revision moves last, in the same transaction. An exception before Commit leaves the
        // store untouched, since the disposed transaction rolls back.
        await UpdateWorkspaceRevisionAsync(
            connection,
            transaction,
            workspace.Id,
            expectedRevision,
            workspace.Revision,
            cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new WorkspaceStoreWriteResult(WorkspaceStoreWriteStatus.Committed, workspace.Revision);
    }

    /// <summary>
    /// Stores the receipt of a planned writeback: the receipt columns of its operation row and one
    /// item row per unit, at the workspace's new revision. A plan that already has a receipt is
    /// an OperationConflict.
    /// </summary>
    public async Task<WorkspaceStoreWriteResult> CommitCadWritebackReceiptAsync(
        Workspace workspace,
        WorkspaceRevision expectedRevision,
        OperationId operationId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        EnsureInitialized();
        if (workspace.Revision != expectedRevision.Next())
        {
            throw new ArgumentException("Committed receipt must advance revision exactly once.", nameof(workspace));
        }

        // SingleOrDefault throws if two operations share the id.
        var completed = workspace.CadWritebackOperations
            .SingleOrDefault(operation => operation.Plan.OperationId == operationId);
        // The receipt must be the one this revision step produced, not an older one.
        if (completed?.Receipt is not { } receipt || completed.ReceiptResultRevision != workspace.Revision)
        {
            throw new ArgumentException("Workspace does not contain the requested new receipt.", nameof(workspace));
        }

        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        var revision = await ReadWorkspaceRevisionAsync(connection, transaction, workspace.Id, cancellationToken)
            .ConfigureAwait(false);
        if (revision is null)
        {
            return new WorkspaceStoreWriteResult(WorkspaceStoreWriteStatus.NotFound);
        }

        if (revision != expectedRevision)
        {
            return new WorkspaceStoreWriteResult(WorkspaceStoreWriteStatus.RevisionConflict, revision);
        }

        var header = await ReadCadWritebackOperationHeaderAsync(connection, transaction, operationId, cancellationToken)
            .ConfigureAwait(false);
        // A plan belonging to another workspace is treated as not found.
        if (header is null || header.WorkspaceId != workspace.Id)
        {
            return new WorkspaceStoreWriteResult(WorkspaceStoreWriteStatus.NotFound, revision);
        }

        if (header.ReceiptResultRevision is not null)
        {
            // A second receipt for the same plan is refused and the first one stays.
            return new WorkspaceStoreWriteResult(WorkspaceStoreWriteStatus.OperationConflict, revision);
        }

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
UPDATE cad_writeback_operations
SET receipt_completed_at_utc = $completed_at_utc, receipt_result_revision = $result_revision,
    host_version = $host_version
WHERE operation_id = $operation_id AND receipt_result_revision IS NULL;
""";
            command.Parameters.AddWithValue("$completed_at_utc", ToStorageTime(receipt.CompletedAt));
            command.Parameters.AddWithValue("$result_revision", workspace.Revision.Value);
            command.Parameters.AddWithValue("$host_version", receipt.HostVersion);
            command.Parameters.AddWithValue("$operation_id", operationId.Value);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // The ordinal keeps the item order of the receipt.
        for (var ordinal = 0; ordinal < receipt.Items.Count; ordinal++)
        {
            var item = receipt.Items[ordinal];
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO cad_writeback_receipt_items(
    operation_id, unit_id, ordinal, outcome, source_handle, target_handle, error_code,
    source_unchanged, committed_at_utc)
VALUES (
    $operation_id, $unit_id, $ordinal, $outcome, $source_handle, $target_handle, $error_code,
    $source_unchanged, $committed_at_utc);
""";
            command.Parameters.AddWithValue("$operation_id", operationId.Value);
            command.Parameters.AddWithValue("$unit_id", item.UnitId.Value);
            command.Parameters.AddWithValue("$ordinal", ordinal);
            command.Parameters.AddWithValue("$outcome", ToStorageValue(item.Outcome));
            command.Parameters.AddWithValue("$source_handle", item.SourceHandle);
            AddNullable(command, "$target_handle", item.TargetHandle);
            AddNullable(command, "$error_code", item.ErrorCode);
            command.Parameters.AddWithValue("$source_unchanged", item.SourceUnchanged ? 1 : 0);
            AddNullable(
                command,
                "$committed_at_utc",
                item.CommittedAt is { } committedAt ? ToStorageTime(committedAt) : null);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await UpdateWorkspaceRevisionAsync(
            connection,
            transaction,
            workspace.Id,
            expectedRevision,
            workspace.Revision,
            cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new WorkspaceStoreWriteResult(WorkspaceStoreWriteStatus.Committed, workspace.Revision);
    }

    private static async Task<WorkspaceRevision?> ReadWorkspaceRevisionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        WorkspaceId workspaceId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT revision FROM workspaces WHERE workspace_id = $workspace_id;";
        command.Parameters.AddWithValue("$workspace_id", workspaceId.Value);
        // SQLite INTEGER comes back as long. No row, or a NULL value, gives null.
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is long revision
            ? WorkspaceRevision.From(revision)
            : null;
    }

    private static async Task<StoredWorkspaceHeader?> ReadWorkspaceHeaderAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        WorkspaceId workspaceId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT drawing_identity, drawing_instance_id, extracted_at_utc, legacy_translation_skipped_count, revision
FROM workspaces
WHERE workspace_id = $workspace_id;
""";
        command.Parameters.AddWithValue("$workspace_id", workspaceId.Value);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // The column order of the SELECT fixes the indexes. extracted_at_utc is stored as text and
        // parsed back.
        return await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            ? new StoredWorkspaceHeader(
                reader.GetString(0),
                reader.GetString(1),
                ParseStorageTime(reader.GetString(2)),
                reader.GetInt32(3),
                WorkspaceRevision.From(reader.GetInt64(4)))
            : null;
    }

    private static Task<IReadOnlyList<CadSourceSnapshot>> ReadCadSourcesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        WorkspaceId workspaceId,
        CancellationToken cancellationToken) =>
        ReadCadSourceRowsAsync(
            connection,
            transaction,
            $"SELECT {CadSourceColumns} FROM cad_sources WHERE workspace_id = $workspace_id ORDER BY ordinal;",
            workspaceId,
            null,
            cancellationToken);

    private static Task<IReadOnlyList<CadSourceSnapshot>> ReadCadScopeSourcesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        WorkspaceId workspaceId,
        long revision,
        CancellationToken cancellationToken) =>
        ReadCadSourceRowsAsync(
            connection,
            transaction,
            $"SELECT {CadSourceColumns} FROM cad_scope_source_snapshots WHERE workspace_id = $workspace_id AND revision = $revision ORDER BY ordinal;",
            workspaceId,
            revision,
            cancellationToken);

    /// <summary>
    /// The indexes follow CadSourceColumns: 12 anchor, 14 normal, 15 bounds, 16 style, 17
    /// mtext_width (nullable), 18 protected runs, 19 extracted_at. Reordering that column list
    /// means changing every index here.
    /// </summary>
    private static async Task<IReadOnlyList<CadSourceSnapshot>> ReadCadSourceRowsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sql,
        WorkspaceId workspaceId,
        long? revision,
        CancellationToken cancellationToken)
    {
        await using var command = CreateSnapshotCommand(connection, transaction, sql, workspaceId, revision);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var sources = new List<CadSourceSnapshot>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var anchor = DeserializeRequired<StoredVector3>(reader.GetString(12), "cad source anchor_json");
            var normal = DeserializeRequired<StoredVector3>(reader.GetString(14), "cad source normal_json");
            var style = DeserializeRequired<StoredCadTextStyle>(reader.GetString(16), "cad source style_json");
            sources.Add(CadSourceSnapshot.Create(
                SourceId.Parse(reader.GetString(0)),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                reader.GetString(6),
                reader.GetInt32(7) != 0,
                reader.GetInt32(8) != 0,
                reader.GetString(9),
                reader.GetString(10),
                reader.GetString(11),
                new CadVector3(anchor.X, anchor.Y, anchor.Z),
                reader.GetDouble(13),
                new CadVector3(normal.X, normal.Y, normal.Z),
                FromStoredBounds(DeserializeRequired<StoredBounds3>(reader.GetString(15), "cad source bounds_json")),
                new CadTextStyleSnapshot(style.StyleName, style.Height, style.WidthFactor, style.Color, style.Alignment),
                reader.IsDBNull(17) ? null : reader.GetDouble(17),
                DeserializeRequired<StoredCadProtectedRun[]>(reader.GetString(18), "cad source protected_runs_json")
                    .Select(static run => CadProtectedRun.Create(run.Token, run.Kind, run.OriginalText)),
                ParseStorageTime(reader.GetString(19))));
        }

        return sources;
    }

    private static Task<IReadOnlyList<TranslationUnit>> ReadWorkspaceUnitsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        WorkspaceId workspaceId,
        CancellationToken cancellationToken) =>
        ReadUnitRowsAsync(
            connection,
            transaction,
            """
SELECT unit_id, source_id, source_text, source_fingerprint, protected_runs_json, context_json
FROM workspace_units
WHERE workspace_id = $workspace_id
ORDER BY ordinal;
""",
            workspaceId,
            null,
            cancellationToken);

    private static Task<IReadOnlyList<TranslationUnit>> ReadCadScopeUnitsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        WorkspaceId workspaceId,
        long revision,
        CancellationToken cancellationToken) =>
        ReadUnitRowsAsync(
            connection,
            transaction,
            """
SELECT unit_id, source_id, source_text, source_fingerprint, protected_runs_json, context_json
FROM cad_scope_unit_snapshots
WHERE workspace_id = $workspace_id AND revision = $revision
ORDER BY ordinal;
""",
            workspaceId,
            revision,
            cancellationToken);

    private static async Task<IReadOnlyList<TranslationUnit>> ReadUnitRowsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sql,
        WorkspaceId workspaceId,
        long? revision,
        CancellationToken cancellationToken)
    {
        await using var command = CreateSnapshotCommand(connection, transaction, sql, workspaceId, revision);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var units = new List<TranslationUnit>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The label only names the table kind for messages about a bad row.
            units.Add(ReadTranslationUnit(reader, revision is null ? "workspace unit" : "cad scope unit"));
        }

        return units;
    }

    /// <summary>
    /// Writes the revision-1 document and units of a new workspace.
    /// </summary>
    private static Task InsertInitialWorkspaceSnapshotsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Workspace workspace,
        CancellationToken cancellationToken) =>
        InsertSnapshotsAsync(
            connection,
            transaction,
            workspace.Id,
            null,
            workspace.CadDocument.Sources,
            workspace.Units,
            cancellationToken);

    /// <summary>
    /// Without a revision the rows go to cad_sources and workspace_units; with one, to the scope
    /// snapshot tables of that revision. The list index becomes the ordinal.
    /// </summary>
    private static async Task InsertSnapshotsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        WorkspaceId workspaceId,
        long? revision,
        IReadOnlyList<CadSourceSnapshot> sources,
        IReadOnlyList<TranslationUnit> units,
        CancellationToken cancellationToken)
    {
        // The list index becomes the ordinal, starting at 0, and the readers order by it, so lists
        // come back in the order they were written.
        for (var ordinal = 0; ordinal < sources.Count; ordinal++)
        {
            var source = sources[ordinal];
            // The two statements differ only in their table and in $revision.
            // CreateSnapshotCommand binds $revision only when there is one.
            await using var command = CreateSnapshotCommand(
                connection,
                transaction,
                revision is null
                    ? $"""
INSERT INTO cad_sources(workspace_id, ordinal, {CadSourceColumns})
VALUES ($workspace_id, $ordinal, $source_id, $object_handle, $object_type, $space, $layout_name,
    $owner_handle, $layer_name, $layer_locked, $layer_visible, $raw_text, $normalized_text,
    $source_fingerprint, $anchor_json, $rotation, $normal_json, $bounds_json, $style_json,
    $mtext_width, $protected_runs_json, $extracted_at_utc);
"""
                    : $"""
INSERT INTO cad_scope_source_snapshots(workspace_id, revision, ordinal, {CadSourceColumns})
VALUES ($workspace_id, $revision, $ordinal, $source_id, $object_handle, $object_type, $space, $layout_name,
    $owner_handle, $layer_name, $layer_locked, $layer_visible, $raw_text, $normalized_text,
    $source_fingerprint, $anchor_json, $rotation, $normal_json, $bounds_json, $style_json,
    $mtext_width, $protected_runs_json, $extracted_at_utc);
""",
                workspaceId,
                revision);
            command.Parameters.AddWithValue("$ordinal", ordinal);
            command.Parameters.AddWithValue("$source_id", source.Id.Value);
            command.Parameters.AddWithValue("$object_handle", source.ObjectHandle);
            command.Parameters.AddWithValue("$object_type", source.ObjectType);
            command.Parameters.AddWithValue("$space", source.Space);
            command.Parameters.AddWithValue("$layout_name", source.LayoutName);
            command.Parameters.AddWithValue("$owner_handle", source.OwnerHandle);
            command.Parameters.AddWithValue("$layer_name", source.LayerName);
            command.Parameters.AddWithValue("$layer_locked", source.LayerLocked ? 1 : 0);
            command.Parameters.AddWithValue("$layer_visible", source.LayerVisible ? 1 : 0);
            command.Parameters.AddWithValue("$raw_text", source.RawText);
            command.Parameters.AddWithValue("$normalized_text", source.NormalizedText);
            command.Parameters.AddWithValue("$source_fingerprint", source.SourceFingerprint);
            command.Parameters.AddWithValue("$anchor_json", SerializeVector(source.Anchor));
            command.Parameters.AddWithValue("$rotation", source.Rotation);
            command.Parameters.AddWithValue("$normal_json", SerializeVector(source.Normal));
            command.Parameters.AddWithValue("$bounds_json", SerializeBounds(source.Bounds));
            command.Parameters.AddWithValue("$style_json", SerializeStyle(source.Style));
            // A missing width is stored as NULL and read back as null through IsDBNull.
            command.Parameters.Add("$mtext_width", SqliteType.Real).Value =
                source.MTextWidth is { } width ? width : DBNull.Value;
            command.Parameters.AddWithValue("$protected_runs_json", SerializeCadProtectedRuns(source.ProtectedRuns));
            command.Parameters.AddWithValue("$extracted_at_utc", ToStorageTime(source.ExtractedAt));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        for (var ordinal = 0; ordinal < units.Count; ordinal++)
        {
            var unit = units[ordinal];
            await using var command = CreateSnapshotCommand(
                connection,
                transaction,
                revision is null
                    ? """
INSERT INTO workspace_units(
    workspace_id, unit_id, source_id, ordinal, source_text, source_fingerprint,
    protected_runs_json, context_json)
VALUES ($workspace_id, $unit_id, $source_id, $ordinal, $source_text, $source_fingerprint,
    $protected_runs_json, $context_json);
"""
                    : """
INSERT INTO cad_scope_unit_snapshots(
    workspace_id, revision, unit_id, source_id, ordinal, source_text, source_fingerprint,
    protected_runs_json, context_json)
VALUES ($workspace_id, $revision, $unit_id, $source_id, $ordinal, $source_text, $source_fingerprint,
    $protected_runs_json, $context_json);
""",
                workspaceId,
                revision);
            command.Parameters.AddWithValue("$unit_id", unit.Id.Value);
            command.Parameters.AddWithValue("$source_id", unit.SourceId.Value);
            command.Parameters.AddWithValue("$ordinal", ordinal);
            command.Parameters.AddWithValue("$source_text", unit.SourceText);
            command.Parameters.AddWithValue("$source_fingerprint", unit.SourceFingerprint);
            // Unit runs keep only token and kind, unlike source runs, which also store
            // OriginalText.
            command.Parameters.AddWithValue("$protected_runs_json", JsonSerializer.Serialize(
                unit.ProtectedRuns.Select(static run => new StoredProtectedRun(run.Token, run.Kind)),
                StorageJson));
            command.Parameters.AddWithValue("$context_json", JsonSerializer.Serialize(
                new StoredUnitContext(unit.Context.PreviousText!, unit.Context.NextText!),
                StorageJson));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A command in the transaction with $workspace_id bound, and $revision when there is one.
    /// </summary>
    private static SqliteCommand CreateSnapshotCommand(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sql,
        WorkspaceId workspaceId,
        long? revision)
    {
        // The caller owns the command and disposes it.
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.Parameters.AddWithValue("$workspace_id", workspaceId.Value);
        if (revision is { } value)
        {
            command.Parameters.AddWithValue("$revision", value);
        }

        return command;
    }

    private static StoredQaFinding ToStoredQaFinding(TranslationQaFinding finding) =>
        new(finding.Code, finding.Severity, finding.Message);
}
