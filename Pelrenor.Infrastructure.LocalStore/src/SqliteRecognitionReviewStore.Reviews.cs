/*
 * Stores recognition reviews in SQLite and guards every write with per-document revision checks.
 * Each public method validates its arguments, opens its own connection, and then reads or writes
 * inside a transaction or single queries. Writes go through CheckWrite first, which confirms the
 * document exists, its event ledger matches its revision, and the operation ID is new or a replay.
 * SaveEvent then appends an event and advances the document revision by exactly one. Callers must
 * initialise the store before any call, because Ready throws otherwise.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Pelrenor.Application;
using Pelrenor.Domain;

namespace Pelrenor.Infrastructure.LocalStore;

public sealed partial class SqliteRecognitionReviewStore : IRecognitionCatalogStore,
    IRecognitionReviewStore, IRecognitionCaptureArtifactStore,
    IRecognitionRunStore, IRecognizedSourceGenerationStore,
    IRecognizedSourcePlanStore, IRecognizedSourcePreviewStore
{
    /// <summary>
    /// Returns null when the document or the review is absent. Otherwise it returns the review
    /// together with its provenance: "worker_execution" with the run ID when a completed run exists
    /// for this document and mapping, else "client_submission" with a null run ID.
    /// </summary>
    public async Task<StoredRecognitionReview?> LoadReviewAsync(string documentId, string regionId,
        string mappingId, CancellationToken cancellationToken)
    {
        // Argument checks run before any connection is opened, so invalid IDs fail without
        // touching the database.
        Ready(); Id(documentId); Id(regionId); Id(mappingId);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // A deferred transaction keeps every read below in one transaction without requesting a
        // write lock at the start.
        await using var transaction = connection.BeginTransaction(deferred: true);
        var document = await Document(connection, transaction, documentId, cancellationToken).ConfigureAwait(false);
        if (document is null) return null;
        // A document whose event count or highest event revision disagrees with its revision is
        // reported as corruption rather than read.
        await VerifyDocumentLedger(connection, transaction, document, cancellationToken).ConfigureAwait(false);
        var review = await Load(connection, transaction, documentId, regionId, mappingId, cancellationToken).ConfigureAwait(false);
        if (review is null) return null;
        // ExecuteScalar yields null when no completed run matches, which selects the
        // client-submission branch. With several matches, only the first returned row's run_id is
        // used.
        var active = await Scalar(connection, transaction,
            "SELECT run_id FROM recognition_runs WHERE document_id=$d AND mapping_id=$m AND status='completed';",
            cancellationToken, ("$d", documentId), ("$m", mappingId)).ConfigureAwait(false);
        var runId = active as string;
        if (runId is not null)
        {
            var run = await ReadRun(connection, transaction, "document_id=$d AND run_id=$r", cancellationToken,
                ("$d", documentId), ("$r", runId)).ConfigureAwait(false) ?? throw new InvalidDataException("Review run is missing.");
            var capture = await ReadCapture(connection, transaction, "document_id=$d AND artifact_id=$a",
                cancellationToken, ("$d", documentId), ("$a", run.CaptureArtifactId)).ConfigureAwait(false);
            // The run and its capture artifact must agree with the review on status, mapping,
            // region and capture SHA-256. Any mismatch, or a missing capture, is treated as store
            // corruption.
            if (run.Status != "completed" || run.MappingId != review.MappingId || run.RegionId != review.RegionId ||
                capture is null || capture.Manifest.Sha256 != review.CaptureSha256)
                throw new LocalStoreCorruptionException("校对记录与实测运行输入不符。", new InvalidDataException());
        }
        return new StoredRecognitionReview(document, review, runId is null ? "client_submission" : "worker_execution", runId);
    }

    /// <summary>
    /// Creates a review at revision 0 for a new region and mapping pair and advances the document
    /// revision by one. For example, expectedDocumentRevision 4 yields Written with 5 in both
    /// revision fields.
    /// </summary>
    public async Task<RecognitionStoreWriteResult> PutInitialReviewAsync(string documentId,
        long expectedDocumentRevision, string operationId, CadRecognitionReview review,
        DateTimeOffset changedAt, CancellationToken cancellationToken)
    {
        Ready(); Id(documentId); Id(operationId); Revision(expectedDocumentRevision); At(changedAt);
        ArgumentNullException.ThrowIfNull(review);
        // Only revision 0 may be stored here; later revisions arrive through
        // CommitReviewChangeAsync.
        if (review.Revision != 0) throw new ArgumentException("Only an initial review may establish a mapping.", nameof(review));
        var json = RecognitionReviewStorage.Initial(review);
        // The hash covers the request content, so the same operation ID retried with identical
        // inputs is recognised as already applied.
        var hash = OperationHash(documentId, review.RegionId, review.MappingId, "initial",
            expectedDocumentRevision, 0, json, changedAt);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // A non-deferred transaction, because this method writes both the region row and the
        // event.
        await using var transaction = connection.BeginTransaction();
        var guard = await CheckWrite(connection, transaction, documentId, expectedDocumentRevision, operationId, hash, cancellationToken).ConfigureAwait(false);
        if (guard is not null) return guard;
        var existing = await Scalar(connection, transaction,
            "SELECT 1 FROM recognition_regions WHERE document_id=$d AND region_id=$r AND mapping_id=$m;", cancellationToken,
            ("$d", documentId), ("$r", review.RegionId), ("$m", review.MappingId)).ConfigureAwait(false);
        // An existing row for the same document, region and mapping is an identity conflict, and
        // the document revision is left unchanged.
        if (existing is not null) return new(RecognitionStoreWriteStatus.IdentityConflict, expectedDocumentRevision);
        // The row stores the initial JSON, its content hash and review revision 0, in the table's
        // column order.
        await Execute(connection, transaction,
            "INSERT INTO recognition_regions VALUES ($d, $r, $m, $json, $hash, 0);",
            cancellationToken, ("$d", documentId), ("$r", review.RegionId), ("$m", review.MappingId),
            ("$json", json), ("$hash", RecognitionReviewStorage.Hash(json))).ConfigureAwait(false);
        await SaveEvent(connection, transaction, documentId, review.RegionId, review.MappingId, operationId,
            "initial", expectedDocumentRevision, 0, 0, json, hash, changedAt, cancellationToken).ConfigureAwait(false);
        // Cancellation is checked once more before the commit. If it fires, nothing is committed
        // and disposing the transaction rolls back.
        cancellationToken.ThrowIfCancellationRequested(); transaction.Commit();
        // Revision rejects long.MaxValue, so this checked addition cannot overflow for an accepted
        // input.
        return new(RecognitionStoreWriteStatus.Written, checked(expectedDocumentRevision + 1), checked(expectedDocumentRevision + 1));
    }

    /// <summary>
    /// Applies one change to an existing review under two optimistic checks: the document revision
    /// and the review revision must both match what the caller expects.
    /// </summary>
    public async Task<RecognitionStoreWriteResult> CommitReviewChangeAsync(string documentId,
        long expectedDocumentRevision, string regionId, string mappingId, long expectedReviewRevision,
        string operationId, CadRecognitionReviewChange change, DateTimeOffset changedAt,
        CancellationToken cancellationToken)
    {
        Ready(); Id(documentId); Id(regionId); Id(mappingId); Id(operationId);
        Revision(expectedDocumentRevision); Revision(expectedReviewRevision); At(changedAt);
        ArgumentNullException.ThrowIfNull(change);
        // Review revisions from 20000 upward are refused before any I/O, which caps the number of
        // review events replayed per mapping.
        if (expectedReviewRevision >= 20000)
            throw new CadRecognitionReviewValidationException("Recognition review history exceeds its limit.");
        var json = RecognitionReviewStorage.Change(change);
        var hash = OperationHash(documentId, regionId, mappingId, "review", expectedDocumentRevision,
            expectedReviewRevision, json, changedAt);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        var guard = await CheckWrite(connection, transaction, documentId, expectedDocumentRevision, operationId, hash, cancellationToken).ConfigureAwait(false);
        if (guard is not null) return guard;
        var current = await Load(connection, transaction, documentId, regionId, mappingId, cancellationToken).ConfigureAwait(false);
        // NotFound and the conflict results keep the caller's expected document revision, because
        // nothing was written.
        if (current is null) return new(RecognitionStoreWriteStatus.NotFound, expectedDocumentRevision);
        if (current.Revision != expectedReviewRevision) return new(RecognitionStoreWriteStatus.RevisionConflict, expectedDocumentRevision);
        var updated = change.Apply(current, expectedReviewRevision);
        // A change that leaves the revision unchanged writes no event and does not advance the
        // document revision.
        if (updated.Revision == current.Revision) return new(RecognitionStoreWriteStatus.NoChange, expectedDocumentRevision);
        // Only the review revision column changes. The change itself is kept as the JSON of the
        // event written next.
        await Execute(connection, transaction,
            "UPDATE recognition_regions SET review_revision=$v WHERE document_id=$d AND region_id=$r AND mapping_id=$m;",
            cancellationToken, ("$v", updated.Revision), ("$d", documentId), ("$r", regionId), ("$m", mappingId)).ConfigureAwait(false);
        await SaveEvent(connection, transaction, documentId, regionId, mappingId, operationId, "review",
            expectedDocumentRevision, expectedReviewRevision, updated.Revision, json, hash, changedAt, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested(); transaction.Commit();
        return new(RecognitionStoreWriteStatus.Written, checked(expectedDocumentRevision + 1), checked(expectedDocumentRevision + 1));
    }

    /// <summary>
    /// The review is rebuilt from its initial evidence and replayed events by ReadReviewAsync, which
    /// also checks that the parsed content agrees with the key it was stored under.
    /// </summary>
    private static Task<CadRecognitionReview?> Load(SqliteConnection connection, SqliteTransaction transaction, string documentId, string regionId, string mappingId, CancellationToken token)
        => ReadReviewAsync(connection, transaction, documentId, regionId, mappingId, token);

    /// <summary>
    /// Returns null when the write may go ahead. Otherwise it returns the result to hand straight
    /// back: NotFound, IdentityConflict, AlreadyApplied or RevisionConflict.
    /// </summary>
    private static async Task<RecognitionStoreWriteResult?> CheckWrite(SqliteConnection connection, SqliteTransaction transaction, string documentId, long expectedRevision, string operationId, string hash, CancellationToken token)
    {
        var document = await Document(connection, transaction, documentId, token).ConfigureAwait(false);
        if (document is null) return new(RecognitionStoreWriteStatus.NotFound);
        await VerifyDocumentLedger(connection, transaction, document, token).ConfigureAwait(false);
        // The operation ID is counted across eight other recognition tables. If any of them
        // already uses it, the ID belongs to another kind of operation and the result is
        // IdentityConflict.
        if (Convert.ToInt64(await Scalar(connection, transaction, "SELECT (SELECT COUNT(*) FROM recognition_capture_artifacts WHERE operation_id=$op)+(SELECT COUNT(*) FROM recognition_runs WHERE operation_id=$op)+(SELECT COUNT(*) FROM recognition_source_plans WHERE operation_id=$op)+(SELECT COUNT(*) FROM recognition_source_previews WHERE operation_id=$op)+(SELECT COUNT(*) FROM recognition_source_adoptions WHERE operation_id=$op)+(SELECT COUNT(*) FROM recognition_source_generations WHERE operation_id=$op)+(SELECT COUNT(*) FROM recognition_source_receipts WHERE operation_id=$op)+(SELECT COUNT(*) FROM recognition_source_audits WHERE operation_id=$op);", token, ("$op", operationId)).ConfigureAwait(false)) != 0)
            return new(RecognitionStoreWriteStatus.IdentityConflict, document.Revision);
        await using var command = Command(connection, transaction, "SELECT operation_hash, result_document_revision FROM recognition_events WHERE operation_id=$op;", ("$op", operationId));
        await using var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
        // A replay is recognised by the stored operation hash: the same ID with the same hash
        // returns AlreadyApplied together with the document revision that the first attempt
        // produced, while the same ID with a different hash is a conflict. This check runs before
        // the revision comparison, so a retried request still succeeds after the document has
        // moved on.
        if (await reader.ReadAsync(token).ConfigureAwait(false))
            return new(reader.GetString(0) == hash ? RecognitionStoreWriteStatus.AlreadyApplied : RecognitionStoreWriteStatus.IdentityConflict, document.Revision, reader.GetInt64(1));
        // Only a new operation ID reaches the revision comparison; a stale expected revision
        // returns the current one.
        return document.Revision == expectedRevision ? null : new(RecognitionStoreWriteStatus.RevisionConflict, document.Revision);
    }

    /// <summary>
    /// Writes one ledger event and moves the document from baseDocumentRevision to
    /// baseDocumentRevision + 1. Both steps must happen in the caller's transaction so that
    /// VerifyDocumentLedger keeps holding.
    /// </summary>
    private static async Task SaveEvent(SqliteConnection connection, SqliteTransaction transaction, string documentId, string regionId, string mappingId, string operationId, string kind, long baseDocumentRevision, long baseReviewRevision, long resultReviewRevision, string json, string operationHash, DateTimeOffset changedAt, CancellationToken token)
    {
        var next = checked(baseDocumentRevision + 1);
        await Execute(connection, transaction, "INSERT INTO recognition_events VALUES ($op,$d,$r,$m,$kind,$bd,$rd,$br,$rr,$json,$hash,$ophash,$at);",
            token, ("$op", operationId), ("$d", documentId), ("$r", regionId), ("$m", mappingId), ("$kind", kind), ("$bd", baseDocumentRevision), ("$rd", next), ("$br", baseReviewRevision), ("$rr", resultReviewRevision), ("$json", json), ("$hash", RecognitionReviewStorage.Hash(json)), ("$ophash", operationHash), ("$at", Timestamp(changedAt))).ConfigureAwait(false);
        // The revision update is a compare-and-swap on the base revision. Any affected-row count
        // other than 1 throws, so the caller never commits and the event insert is rolled back
        // with it.
        if (await Execute(connection, transaction, "UPDATE recognition_documents SET revision=$next WHERE document_id=$d AND revision=$base;",
            token, ("$next", next), ("$d", documentId), ("$base", baseDocumentRevision)).ConfigureAwait(false) != 1)
            throw new LocalStoreCorruptionException("识别库文档版本无法提交。");
    }

    /// <summary>
    /// Returns null when no document row exists. A stored identity that is not lowercase hex
    /// SHA-256, or an out-of-range revision, raises a corruption exception instead of an argument
    /// error.
    /// </summary>
    private static async Task<RecognitionDocumentInfo?> Document(SqliteConnection connection, SqliteTransaction transaction, string id, CancellationToken token)
    {
        await using var command = Command(connection, transaction, "SELECT drawing_identity, revision FROM recognition_documents WHERE document_id=$id;", ("$id", id));
        await using var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
        if (!await reader.ReadAsync(token).ConfigureAwait(false)) return null;
        var identity = reader.GetString(0); var revision = reader.GetInt64(1);
        // ArgumentOutOfRangeException from Revision derives from ArgumentException, so both checks
        // are caught here.
        try { Sha(identity); Revision(revision); }
        catch (ArgumentException exception) { throw new LocalStoreCorruptionException("识别文档身份或版本无效。", exception); }
        return new(id, identity, revision);
    }
    /// <summary>
    /// The ledger invariant is that a document at revision N has exactly N events, and the highest
    /// result revision among them is N. For example, revision 3 needs 3 events ending at 3, and a
    /// document with no events must be at revision 0, because COALESCE turns the empty MAX into 0.
    /// </summary>
    private static async Task VerifyDocumentLedger(SqliteConnection connection, SqliteTransaction transaction, RecognitionDocumentInfo document, CancellationToken token)
    {
        await using var command = Command(connection, transaction, "SELECT COUNT(*), COALESCE(MAX(result_document_revision),0) FROM recognition_events WHERE document_id=$d;", ("$d", document.Id));
        await using var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
        await reader.ReadAsync(token).ConfigureAwait(false);
        if (reader.GetInt64(0) != document.Revision || reader.GetInt64(1) != document.Revision) throw new LocalStoreCorruptionException("识别文档版本和历史不一致。");
    }
    private async Task<SqliteConnection> OpenAsync(CancellationToken token)
    {
        var connection = new SqliteConnection(_connectionString);
        try { await connection.OpenAsync(token).ConfigureAwait(false); await Execute(connection, null, "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000; PRAGMA synchronous=FULL;", token).ConfigureAwait(false); return connection; }
        catch { await connection.DisposeAsync().ConfigureAwait(false); throw; }
    }
    private void Ready()
    {
        if (!_initialized)
            throw new InvalidOperationException("Recognition store has not been initialized.");
    }
    /// <summary>
    /// Every table and index the given version lays out must be present exactly as written, and
    /// nothing else; ValidateAsync does the comparison.
    /// </summary>
    private static Task VerifyRecognitionSchema(SqliteConnection connection, long version, CancellationToken token)
        => ValidateAsync(connection, version, token);
    /// <summary>
    /// Accepts 1 to 128 characters with no leading or trailing whitespace and no control
    /// characters, so " a" and "a\n" are both rejected.
    /// </summary>
    private static void Id(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128 || value != value.Trim() || value.Any(char.IsControl))
            throw new ArgumentException("Recognition ID is invalid.");
    }
    /// <summary>
    /// Requires exactly 64 characters from 0-9 and a-f; uppercase hex is rejected.
    /// </summary>
    private static void Sha(string value)
    {
        if (value is null || value.Length != 64 || value.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))) throw new ArgumentException("Drawing identity must be lowercase SHA256.");
    }
    /// <summary>
    /// Allows 0 through long.MaxValue - 1, so every later checked revision + 1 stays in range.
    /// </summary>
    private static void Revision(long value)
    {
        if (value is < 0 or >= long.MaxValue) throw new ArgumentOutOfRangeException(nameof(value));
    }
    /// <summary>
    /// The default DateTimeOffset is treated as a missing timestamp.
    /// </summary>
    private static void At(DateTimeOffset value)
    {
        if (value == default) throw new ArgumentException("Recognition history timestamp is required.");
    }
    /// <summary>
    /// Converts to UTC before round-trip formatting, so 10:00 at +08:00 is stored as 02:00 with a
    /// +00:00 offset.
    /// </summary>
    private static string Timestamp(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    /// <summary>
    /// The fields are joined with NUL separators and the JSON enters as its own hash. Revisions are
    /// formatted invariantly, so the same request always produces the same hash. The operation ID
    /// itself is not part of the hash.
    /// </summary>
    private static string OperationHash(string documentId, string regionId, string mappingId, string kind, long documentRevision, long reviewRevision, string json, DateTimeOffset at) => RecognitionReviewStorage.Hash(string.Join('\0', documentId, regionId, mappingId, kind, documentRevision.ToString(CultureInfo.InvariantCulture), reviewRevision.ToString(CultureInfo.InvariantCulture), RecognitionReviewStorage.Hash(json), Timestamp(at)));
    /// <summary>
    /// Binds parameters by name with AddWithValue, and the transaction may be null for reads that
    /// run outside one. The caller disposes the command.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string, object)[] parameters)
    {
        var command = connection.CreateCommand(); command.Transaction = transaction; command.CommandText = sql;
        foreach (var parameter in parameters) command.Parameters.AddWithValue(parameter.Item1, parameter.Item2);
        return command;
    }
    /// <summary>
    /// Returns the affected-row count, which SaveEvent relies on for its compare-and-swap check.
    /// </summary>
    private static async Task<int> Execute(SqliteConnection connection, SqliteTransaction? transaction, string sql, CancellationToken token, params (string, object)[] parameters)
    { await using var command = Command(connection, transaction, sql, parameters); return await command.ExecuteNonQueryAsync(token).ConfigureAwait(false); }
    /// <summary>
    /// Returns null when the query yields no row, which callers test for absence.
    /// </summary>
    private static async Task<object?> Scalar(SqliteConnection connection, SqliteTransaction? transaction, string sql, CancellationToken token, params (string, object)[] parameters)
    { await using var command = Command(connection, transaction, sql, parameters); return await command.ExecuteScalarAsync(token).ConfigureAwait(false); }

    /// <summary>
    /// Looks a run up by operation ID alone, without a transaction; returns whatever ReadRun yields
    /// for that filter.
    /// </summary>
    public async Task<StoredRecognitionRun?> FindRunOperationAsync(string operationId, CancellationToken token)
    {
        Ready(); Id(operationId);
        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        return await ReadRun(connection, null, "operation_id=$op", token, ("$op", operationId)).ConfigureAwait(false);
    }
    public async Task<StoredRecognitionRun?> GetRunAsync(string documentId, string runId, CancellationToken token)
    {
        Ready(); Id(documentId); Id(runId);
        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        return await ReadRun(connection, null, "document_id=$d AND run_id=$r", token,
            ("$d", documentId), ("$r", runId)).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads at most 17 run IDs in start-time order, with run_id breaking ties, and throws if more
    /// than RunLimit came back.
    /// </summary>
    public async Task<IReadOnlyList<StoredRecognitionRun>> ListRunsAsync(string documentId, CancellationToken token)
    {
        Ready(); Id(documentId);
        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        var ids = new List<string>();
        // The IDs are collected, and the reader disposed, before any run is read, so each ReadRun
        // call issues its own command on the same connection.
        await using (var command = Command(connection, null,
            "SELECT run_id FROM recognition_runs WHERE document_id=$d ORDER BY started_at,run_id LIMIT 17;",
            ("$d", documentId)))
        await using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false))
            while (await reader.ReadAsync(token).ConfigureAwait(false)) ids.Add(reader.GetString(0));
        if (ids.Count > RunLimit) throw new InvalidDataException("Recognition run count exceeds its limit.");
        var runs = new List<StoredRecognitionRun>();
        // Each run is loaded separately by document and run ID, in the same order as the ID list.
        foreach (var id in ids)
            runs.Add(await ReadRun(connection, null, "document_id=$d AND run_id=$r", token,
                ("$d", documentId), ("$r", id)).ConfigureAwait(false)!);
        return runs;
    }
}
