/*
 * Keeps the lifecycle of recognition runs in SQLite. BeginRunAsync inserts a run as "running", and
 * it then moves once to a final state: CompleteRunAsync writes the initial review for local
 * recognition, CompleteTextCorrectionRunAsync handles text correction, and FailRunAsync records
 * failures. Each public write validates its arguments first and does all reads and writes in one
 * transaction that is committed only at the end, so an early return or exception leaves nothing
 * behind. PublishRun stores artifacts and the updated metadata, while ReadRun and DecodeRun check
 * each stored record against its hash and index columns. InterruptRunningRunsAsync fails every run
 * still marked running.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Pelrenor.Application;
using Pelrenor.Domain;

namespace Pelrenor.Infrastructure.LocalStore;

public sealed partial class SqliteRecognitionReviewStore :
    IRecognitionCatalogStore,
    IRecognitionReviewStore,
    IRecognitionCaptureArtifactStore,
    IRecognitionRunStore,
    IRecognizedSourceGenerationStore,
    IRecognizedSourcePlanStore,
    IRecognizedSourcePreviewStore
{
    /// <summary>
    /// Works through its checks in a fixed order: argument shape, reuse of the operation id,
    /// document and capture existence, source checks for text correction, identity, document
    /// revision, capacity, and finally the insert. Every outcome except Written returns before
    /// anything is written.
    /// </summary>
    public async Task<RecognitionRunWriteResult> BeginRunAsync(StoredRecognitionRun run,
        CancellationToken token)
    {
        Ready();
        ValidateRun(run);
        // A new run must start as "running" with no artifacts and no error code; those fields are
        // filled in only later, by PublishRun.
        if (run.Status != "running" || run.Artifacts.Count != 0 || run.ErrorCode is not null)
            throw new ArgumentException("A new run must await execution.");
        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        using var transaction = connection.BeginTransaction();
        var existing = await ReadRun(connection, transaction, "operation_id=$op", token,
            ("$op", run.OperationId)).ConfigureAwait(false);
        // An operation id that was already used returns the stored run instead of inserting. It
        // counts as AlreadyApplied only when both the request hash and the document match, and as
        // IdentityConflict otherwise. This check runs before any document or revision check, so
        // a retried request is still answered after the document has moved on.
        if (existing is not null)
            return new RecognitionRunWriteResult(
                existing.RequestSha256 == run.RequestSha256 &&
                existing.DocumentId == run.DocumentId
                    ? RecognitionRunWriteStatus.AlreadyApplied
                    : RecognitionRunWriteStatus.IdentityConflict,
                existing);
        var document = await Document(connection, transaction, run.DocumentId, token)
            .ConfigureAwait(false);
        if (document is null)
            return new RecognitionRunWriteResult(
                RecognitionRunWriteStatus.NotFound, null);
        await VerifyDocumentLedger(connection, transaction, document, token)
            .ConfigureAwait(false);
        var capture = await ReadCapture(connection, transaction,
            "document_id=$d AND artifact_id=$a", token,
            ("$d", run.DocumentId), ("$a", run.CaptureArtifactId)).ConfigureAwait(false);
        if (capture is null)
            return new RecognitionRunWriteResult(
                RecognitionRunWriteStatus.NotFound, null);
        // A text-correction run depends on SourceRunId and SourceMappingId, which are used here
        // with the null-forgiving operator. The source must be a completed local_recognition run
        // on the same capture and mapping, and the review it produced must still be at the
        // revision the new run expects. Otherwise the result is RevisionConflict.
        if (run.Stage == "text_correction")
        {
            var source = await ReadRun(connection, transaction,
                "document_id=$d AND run_id=$r", token,
                ("$d", run.DocumentId), ("$r", run.SourceRunId!)).ConfigureAwait(false);
            var review = await Load(connection, transaction, run.DocumentId,
                run.RegionId, run.SourceMappingId!, token).ConfigureAwait(false);
            if (source is null || source.Stage != "local_recognition" ||
                source.Status != "completed" ||
                source.CaptureArtifactId != run.CaptureArtifactId ||
                source.MappingId != run.SourceMappingId || review is null ||
                review.Revision != run.SourceReviewRevision)
                return new RecognitionRunWriteResult(
                    RecognitionRunWriteStatus.RevisionConflict, null);
        }
        // These all count as IdentityConflict: a capture whose region differs from the run's, a
        // drawing identity that differs from the document's, or an operation id already recorded
        // in any other recognition table. The UNION ALL returns a row as soon as any table holds
        // that id.
        if (capture.Manifest.RegionId != run.RegionId ||
            document.DrawingIdentity != capture.Manifest.DrawingIdentity ||
            await Scalar(connection, transaction,
                "SELECT 1 FROM recognition_events WHERE operation_id=$op UNION ALL " +
                "SELECT 1 FROM recognition_capture_artifacts WHERE operation_id=$op UNION ALL " +
                "SELECT 1 FROM recognition_source_plans WHERE operation_id=$op UNION ALL " +
                "SELECT 1 FROM recognition_source_previews WHERE operation_id=$op UNION ALL " +
                "SELECT 1 FROM recognition_source_adoptions WHERE operation_id=$op UNION ALL " +
                "SELECT 1 FROM recognition_source_generations WHERE operation_id=$op UNION ALL " +
                "SELECT 1 FROM recognition_source_receipts WHERE operation_id=$op UNION ALL " +
                "SELECT 1 FROM recognition_source_audits WHERE operation_id=$op;", token,
                ("$op", run.OperationId)).ConfigureAwait(false) is not null)
            return new RecognitionRunWriteResult(
                RecognitionRunWriteStatus.IdentityConflict, null);
        // The document revision is checked only after identity, so a mismatched identity is
        // reported ahead of a stale revision.
        if (document.Revision != run.ExpectedDocumentRevision)
            return new RecognitionRunWriteResult(
                RecognitionRunWriteStatus.RevisionConflict, null);
        // The count covers runs of every status for this document, finished ones included. With
        // RunLimit at 10, a document that already has 10 runs gets CapacityExceeded.
        if (Convert.ToInt64(await Scalar(connection, transaction,
            "SELECT COUNT(*) FROM recognition_runs WHERE document_id=$d;",
            token, ("$d", run.DocumentId)).ConfigureAwait(false),
            CultureInfo.InvariantCulture) >= RunLimit)
            return new RecognitionRunWriteResult(
                RecognitionRunWriteStatus.CapacityExceeded, null);
        // The full run is kept as JSON with its hash. The id, document, operation, mapping, status
        // and start columns are copied beside it, so ReadRun can query them and cross-check them
        // against the JSON.
        var json = JsonSerializer.Serialize(run);
        await Execute(connection, transaction,
            "INSERT INTO recognition_runs VALUES ($r,$d,$op,$m,$s,$at,$json,$hash);", token,
            ("$r", run.RunId), ("$d", run.DocumentId), ("$op", run.OperationId),
            ("$m", run.MappingId), ("$s", run.Status), ("$at", Timestamp(run.StartedAt)),
            ("$json", json), ("$hash", RecognitionReviewStorage.Hash(json))).ConfigureAwait(false);
        // Cancellation is checked just before the commit, so a token canceled during the insert
        // discards the whole write.
        token.ThrowIfCancellationRequested();
        transaction.Commit();
        return new RecognitionRunWriteResult(RecognitionRunWriteStatus.Written, run);
    }
    /// <summary>
    /// Only a running local_recognition run can complete here. It writes the initial review row at
    /// revision 0, records an "initial" event, then publishes the run as completed together with
    /// its artifacts. A run that has already left "running" returns AlreadyApplied with its stored
    /// state.
    /// </summary>
    public async Task<RecognitionRunWriteResult> CompleteRunAsync(string documentId,
        string runId, CadRecognitionReview review,
        IReadOnlyList<RecognitionRunArtifactBytes> artifacts, DateTimeOffset finishedAt,
        CancellationToken token)
    {
        Ready();
        Id(documentId);
        Id(runId);
        At(finishedAt);
        ArgumentNullException.ThrowIfNull(review);
        // The artifacts are frozen once, before the connection opens. The evidence checks, the
        // descriptors written into the run and the artifact rows all come from this one list.
        var frozen = FreezeArtifacts(artifacts);
        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        using var transaction = connection.BeginTransaction();
        var run = await ReadRun(connection, transaction, "document_id=$d AND run_id=$r",
            token, ("$d", documentId), ("$r", runId)).ConfigureAwait(false);
        if (run is null)
            return new RecognitionRunWriteResult(RecognitionRunWriteStatus.NotFound, null);
        if (run.Stage != "local_recognition")
            throw new ArgumentException("Only a local recognition run can create a mapping.");
        // A run that recorded an SHX input hash must supply an input.dwg artifact whose hash
        // matches it, plus the three SHX evidence files. Otherwise completion throws instead of
        // returning a status.
        if (run.ShxInputSha256 is not null &&
            (!frozen.Any(x => x.Descriptor.Name == "input.dwg" &&
            x.Descriptor.Sha256 == run.ShxInputSha256) ||
            !frozen.Any(x => x.Descriptor.Name == "shx-native.json") ||
            !frozen.Any(x => x.Descriptor.Name == "shx-candidates.json") ||
            !frozen.Any(x => x.Descriptor.Name == "shx-tool.json")))
            throw new ArgumentException("SHX completion lacks native evidence.");
        // This check follows the stage and evidence checks, so repeating a call with bad arguments
        // still throws. A repeat against a run that is completed, failed or interrupted returns
        // AlreadyApplied.
        if (run.Status != "running")
            return new RecognitionRunWriteResult(RecognitionRunWriteStatus.AlreadyApplied, run);
        var document = await Document(connection, transaction, documentId, token)
            .ConfigureAwait(false) ?? throw new InvalidDataException("Run document is missing.");
        await VerifyDocumentLedger(connection, transaction, document, token)
            .ConfigureAwait(false);
        // Unlike BeginRunAsync, a revision conflict here also returns the stored run, so the
        // caller can see which run was blocked.
        if (document.Revision != run.ExpectedDocumentRevision)
            return new RecognitionRunWriteResult(
                RecognitionRunWriteStatus.RevisionConflict, run);
        var capture = await ReadCapture(connection, transaction,
            "document_id=$d AND artifact_id=$a", token,
            ("$d", documentId), ("$a", run.CaptureArtifactId)).ConfigureAwait(false)
            ?? throw new InvalidDataException("Run capture is missing.");
        // The review must be new (revision 0) and bound to this run's mapping and region and to
        // the capture's hash. The result and both image artifacts must be present.
        if (review.Revision != 0 || review.MappingId != run.MappingId ||
            review.RegionId != run.RegionId ||
            review.CaptureSha256 != capture.Manifest.Sha256 ||
            !frozen.Any(x => x.Descriptor.Name == "result.json") ||
            !frozen.Any(x => x.Descriptor.Name == "image.png") ||
            !frozen.Any(x => x.Descriptor.Name == "image-initial.png"))
            throw new ArgumentException("Completion is not bound to its capture and evidence.");
        // The initial review JSON feeds both the region row and the event. OperationHash also
        // binds the document, region, mapping, expected revision and finish time into the event
        // hash.
        var initial = RecognitionReviewStorage.Initial(review);
        var hash = OperationHash(documentId, review.RegionId, review.MappingId, "initial",
            run.ExpectedDocumentRevision, 0, initial, finishedAt);
        await Execute(connection, transaction,
            "INSERT INTO recognition_regions VALUES ($d,$r,$m,$json,$hash,0);", token,
            ("$d", documentId), ("$r", review.RegionId), ("$m", review.MappingId),
            ("$json", initial), ("$hash", RecognitionReviewStorage.Hash(initial))).ConfigureAwait(false);
        await SaveEvent(connection, transaction, documentId, review.RegionId, review.MappingId,
            run.OperationId, "initial", run.ExpectedDocumentRevision, 0, 0, initial, hash,
            finishedAt, token).ConfigureAwait(false);
        // The completed run records a result revision one past the expected revision it was
        // started against.
        run = run with
        {
            Status = "completed", FinishedAt = finishedAt,
            ResultDocumentRevision = run.ExpectedDocumentRevision + 1,
            Artifacts = frozen.Select(x => x.Descriptor).ToArray()
        };
        await PublishRun(connection, transaction, run, frozen, token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        transaction.Commit();
        return new RecognitionRunWriteResult(RecognitionRunWriteStatus.Written, run);
    }
    /// <summary>
    /// Finishes a text-correction run without writing a review; PublishTextCorrectionAsync checks
    /// that the document and the source review are unchanged since the run began.
    /// </summary>
    public Task<RecognitionRunWriteResult> CompleteTextCorrectionRunAsync(string documentId,
        string runId, IReadOnlyList<RecognitionRunArtifactBytes> artifacts, DateTimeOffset finishedAt,
        CancellationToken token)
        => PublishTextCorrectionAsync(documentId, runId, finishedAt, artifacts, token);
    /// <summary>
    /// Moves a running run into one of four failure states, recording the error code and any
    /// artifacts supplied. A missing run throws instead of returning null. A run that has already
    /// left "running" is returned unchanged, so repeated failures and interrupts are harmless.
    /// </summary>
    public async Task<StoredRecognitionRun?> FailRunAsync(string documentId, string runId,
        string status, string errorCode,
        IReadOnlyList<RecognitionRunArtifactBytes> artifacts, DateTimeOffset finishedAt,
        CancellationToken token)
    {
        Ready();
        Id(documentId);
        Id(runId);
        At(finishedAt);
        Id(errorCode);
        if (status is not ("failed" or "canceled" or "timed_out" or "interrupted"))
            throw new ArgumentException("Invalid failure state.");
        var frozen = FreezeArtifacts(artifacts);
        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        using var transaction = connection.BeginTransaction();
        var run = await ReadRun(connection, transaction, "document_id=$d AND run_id=$r",
            token, ("$d", documentId), ("$r", runId)).ConfigureAwait(false)
            ?? throw new InvalidDataException("Run is missing.");
        if (run.Status != "running")
            return run;
        run = run with
        {
            Status = status, ErrorCode = errorCode, FinishedAt = finishedAt,
            Artifacts = frozen.Select(x => x.Descriptor).ToArray()
        };
        await PublishRun(connection, transaction, run, frozen, token).ConfigureAwait(false);
        transaction.Commit();
        return run;
    }
    /// <summary>
    /// Used to close runs left "running" by a stopped host: each one is failed as interrupted with
    /// the code host_restarted.
    /// </summary>
    public async Task InterruptRunningRunsAsync(DateTimeOffset at, CancellationToken token)
    {
        Ready();
        At(at);
        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        // All pending ids are collected and the reader is closed before any run is failed. Each
        // FailRunAsync call opens its own connection and transaction, so one run's failure leaves
        // the others unaffected.
        var pending = new List<(string DocumentId, string RunId)>();
        await using (var command = Command(connection, null,
            "SELECT document_id,run_id FROM recognition_runs WHERE status='running';",
            Array.Empty<(string, object)>()))
        await using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false))
            while (await reader.ReadAsync(token).ConfigureAwait(false))
                pending.Add((reader.GetString(0), reader.GetString(1)));
        // A run that finished between the scan and this call is returned unchanged by FailRunAsync
        // and is not overwritten.
        foreach (var (documentId, runId) in pending)
            await FailRunAsync(documentId, runId, "interrupted", "host_restarted",
                Array.Empty<RecognitionRunArtifactBytes>(), at, token).ConfigureAwait(false);
    }
    /// <summary>
    /// Runs inside the caller's transaction and never commits; the caller commits. The run is
    /// validated before any insert, so an invalid final state writes nothing.
    /// </summary>
    private static async Task PublishRun(SqliteConnection connection,
        SqliteTransaction transaction, StoredRecognitionRun run,
        IReadOnlyList<RecognitionRunArtifactBytes> artifacts, CancellationToken token)
    {
        ValidateRun(run);
        // One artifact row is written per frozen artifact, keyed by run id and artifact name.
        foreach (var artifact in artifacts)
            await Execute(connection, transaction,
                "INSERT INTO recognition_run_artifacts VALUES ($r,$n,$bytes);", token,
                ("$r", run.RunId), ("$n", artifact.Descriptor.Name),
                ("$bytes", artifact.Bytes)).ConfigureAwait(false);
        var json = JsonSerializer.Serialize(run);
        // Only the status and metadata columns change. The run id, document, operation, mapping
        // and start stay as they are, so ReadRun's cross-check still holds afterwards. The
        // status='running' guard means a run that has already finished is never overwritten.
        await Execute(connection, transaction,
            "UPDATE recognition_runs SET status=$s,metadata_json=$json,metadata_hash=$hash " +
            "WHERE run_id=$r AND status='running';", token, ("$s", run.Status),
            ("$json", json), ("$hash", RecognitionReviewStorage.Hash(json)),
            ("$r", run.RunId)).ConfigureAwait(false);
    }
    /// <summary>
    /// The filter is pasted into the SQL text. Callers pass fixed clause literals and supply all
    /// values as parameters. Only the first matching row is read.
    /// </summary>
    private static async Task<StoredRecognitionRun?> ReadRun(SqliteConnection connection,
        SqliteTransaction? transaction, string filter, CancellationToken token,
        params (string Name, object Value)[] parameters)
    {
        await using var command = Command(connection, transaction,
            "SELECT metadata_json,metadata_hash,run_id,document_id,operation_id,mapping_id,status,started_at " +
            $"FROM recognition_runs WHERE {filter};", parameters);
        await using var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
        if (!await reader.ReadAsync(token).ConfigureAwait(false)) return null;
        var run = DecodeRun(reader.GetString(0), reader.GetString(1));
        // Any disagreement between the decoded JSON and its index columns is treated as store
        // corruption, not as a missing run. The start time is compared in the same Timestamp
        // format used when the row was written.
        if (run.RunId != reader.GetString(2) || run.DocumentId != reader.GetString(3) ||
            run.OperationId != reader.GetString(4) || run.MappingId != reader.GetString(5) ||
            run.Status != reader.GetString(6) ||
            Timestamp(run.StartedAt) != reader.GetString(7))
            throw new LocalStoreCorruptionException("识别运行索引与内容不符。", new InvalidDataException());
        return run;
    }
    /// <summary>
    /// Decodes a stored run, wrapping every failure as LocalStoreCorruptionException with the
    /// original exception attached.
    /// </summary>
    private static StoredRecognitionRun DecodeRun(string json, string hash)
    {
        try
        {
            // JSON longer than 32768 characters, or whose hash differs from the stored hash, is
            // rejected before it is deserialized.
            if (json.Length > 32768 || RecognitionReviewStorage.Hash(json) != hash)
                throw new InvalidDataException();
            var run = JsonSerializer.Deserialize<StoredRecognitionRun>(json) ??
                throw new InvalidDataException();
            // The decoded run must also pass ValidateRun, so a record that is well formed but
            // invalid is reported as corruption too.
            ValidateRun(run);
            return run;
        }
        catch (Exception exception)
        {
            throw new LocalStoreCorruptionException("识别运行记录无效。", exception);
        }
    }
}
