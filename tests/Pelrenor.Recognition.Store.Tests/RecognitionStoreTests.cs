/*
 * Exercises the SQLite recognition store and the review handler on top of it. Each test opens the
 * store on a fresh file in a per-instance temporary directory, and Dispose deletes that directory.
 * Writes are keyed by operation id: repeating one returns AlreadyApplied, an id reused for
 * different content is an identity conflict, and an expected document revision that has fallen
 * behind is a revision conflict. Capture, Run and Review build the records the store accepts.
 * PlanAsync walks a document through capture, initial review and confirmation to a frozen source
 * plan, which the plan, preview, adoption, generation, receipt and audit tests then store.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Pelrenor.Application;
using Pelrenor.Domain;
using Pelrenor.Infrastructure.LocalStore;
using Xunit;

namespace Pelrenor.Recognition.Store.Tests;

/// <summary>
/// Every test runs the real SQLite recognition store on its own temporary file.
/// </summary>
public sealed class RecognitionStoreTests : IDisposable
{
    private static readonly CancellationToken Ct = CancellationToken.None;
    /// <summary>
    /// Every document here uses this drawing identity unless a test needs a second, different one.
    /// </summary>
    private static readonly string Drawing = Sha("drawing-1");
    /// <summary>
    /// A new GUID for each test instance keeps each test's database file apart, because xUnit
    /// creates one instance per test.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "pelrenor-recognition-" + Guid.NewGuid().ToString("N"));
    private string DatabasePath => Path.Combine(_directory, "recognition.db");

    public void Dispose()
    {
        // Removes the database file together with its directory. A test that never opened the
        // store has no directory to remove.
        if (Directory.Exists(_directory)) Directory.Delete(_directory, true);
    }

    [Fact]
    public async Task Document_is_created_once_and_read_back()
    {
        var store = await OpenAsync();
        var handler = new RecognitionReviewHandler(store);
        var now = DateTimeOffset.UtcNow;

        var created = await handler.CreateDocumentAsync(new("doc-1", Drawing, now), Ct);
        // The same id with the same drawing is a replay, answered AlreadyApplied.
        var again = await handler.CreateDocumentAsync(new("doc-1", Drawing, now), Ct);
        // The same id with another drawing is refused as recognition.identity_conflict and not
        // overwritten.
        var other = await handler.CreateDocumentAsync(new("doc-1", Sha("drawing-2"), now), Ct);

        Assert.Equal(RecognitionStoreWriteStatus.Written, created.Value!.Status);
        Assert.Equal(RecognitionStoreWriteStatus.AlreadyApplied, again.Value!.Status);
        Assert.Equal("recognition.identity_conflict", other.Error!.Code);
        // The document is still at revision 0 after all three calls, so neither the replay nor the
        // conflict wrote anything.
        Assert.Equal(new RecognitionDocumentInfo("doc-1", Drawing, 0), await store.GetDocumentAsync("doc-1", Ct));
        Assert.Null(await store.GetDocumentAsync("doc-2", Ct));
    }

    [Fact]
    public async Task Review_is_put_updated_and_read_with_revision_checks()
    {
        var handler = new RecognitionReviewHandler(await OpenAsync());
        var now = DateTimeOffset.UtcNow;
        await handler.CreateDocumentAsync(new("doc-1", Drawing, now), Ct);

        // Putting the initial review expects document revision 0 and moves the document to
        // revision 1.
        var put = await handler.PutReviewAsync(new("doc-1", 0, "op-put", Review(Sha("capture")), now), Ct);
        // The edit expects document revision 1 and review revision 0. It moves the document to 2
        // and the review to 1.
        var edit = new UpdateRecognitionReviewCommand("doc-1", 1, "region-1", "mapping-1", 0, "op-edit", CadRecognitionReviewChange.Edit("line-1", "HELLO WORLD"), now);
        var edited = await handler.UpdateReviewAsync(edit, Ct);
        // Same operation and same content is a retry, answered AlreadyApplied without a second
        // write.
        var retried = await handler.UpdateReviewAsync(edit, Ct);
        // A new operation id that still expects revision 1 is now behind, and the error carries
        // the current revision, 2.
        var stale = await handler.UpdateReviewAsync(edit with { OperationId = "op-stale" }, Ct);
        // Reusing op-edit with a different change is refused as an identity conflict.
        var reused = await handler.UpdateReviewAsync(edit with { Change = CadRecognitionReviewChange.Edit("line-1", "BYE") }, Ct);
        // Expecting the current revisions (document 2, review 1) while repeating the text already
        // stored gives NoChange.
        var unchanged = await handler.UpdateReviewAsync(edit with { OperationId = "op-same", ExpectedDocumentRevision = 2, ExpectedReviewRevision = 1 }, Ct);
        var read = await handler.GetReviewAsync("doc-1", "region-1", "mapping-1", Ct);

        Assert.Equal((RecognitionStoreWriteStatus.Written, 1L), (put.Value!.Status, put.Value.CurrentDocumentRevision));
        Assert.Equal((RecognitionStoreWriteStatus.Written, 2L), (edited.Value!.Status, edited.Value.CurrentDocumentRevision));
        Assert.Equal(RecognitionStoreWriteStatus.AlreadyApplied, retried.Value!.Status);
        Assert.Equal(("recognition.revision_conflict", (long?)2), (stale.Error!.Code, stale.Error.CurrentRevision));
        Assert.Equal("recognition.identity_conflict", reused.Error!.Code);
        Assert.Equal(RecognitionStoreWriteStatus.NoChange, unchanged.Value!.Status);
        // The read shows the first edit's text with review revision 1 and document revision 2, so
        // none of the later calls wrote. A review put through the handler is marked
        // client_submission.
        Assert.Equal(("HELLO WORLD", 1L, 2L, "client_submission"),
            (read.Value!.Review.Lines[0].SourceText, read.Value.Review.Revision, read.Value.Document.Revision, read.Value.EvidenceOrigin));
        // An unknown mapping id on a known region is recognition.not_found.
        Assert.Equal("recognition.not_found", (await handler.GetReviewAsync("doc-1", "region-1", "mapping-2", Ct)).Error!.Code);
    }

    [Fact]
    public async Task Capture_is_stored_once_listed_and_read_back()
    {
        var store = await OpenAsync();
        var now = DateTimeOffset.UtcNow;
        await store.CreateDocumentAsync("doc-1", Drawing, now, Ct);
        // Expects document revision 0, because the capture is stored before any review exists.
        var capture = Capture("doc-1", "op-capture", 0);

        var put = await store.PutCaptureArtifactAsync(capture, Ct);
        var replay = await store.PutCaptureArtifactAsync(capture, Ct);
        // The same artifact id under another operation id is an identity conflict.
        var reusedArtifact = await store.PutCaptureArtifactAsync(capture with { OperationId = "op-capture-2" }, Ct);
        // doc-2 was never created, so the capture is NotFound.
        var missing = await store.PutCaptureArtifactAsync(Capture("doc-2", "op-capture-3", 0), Ct);
        // The initial review moves the document to revision 1.
        await store.PutInitialReviewAsync("doc-1", 0, "op-put", Review(capture.Manifest.Sha256), now, Ct);
        // A new capture that still expects revision 0 is refused, and the result reports current
        // revision 1.
        var stale = await store.PutCaptureArtifactAsync(Capture("doc-1", "op-capture-4", 0, "capture-2"), Ct);

        Assert.Equal(RecognitionCaptureStoreStatus.Written, put.Status);
        Assert.Equal(RecognitionCaptureStoreStatus.AlreadyApplied, replay.Status);
        Assert.Equal(RecognitionCaptureStoreStatus.IdentityConflict, reusedArtifact.Status);
        Assert.Equal(RecognitionCaptureStoreStatus.NotFound, missing.Status);
        Assert.Equal((RecognitionCaptureStoreStatus.RevisionConflict, (long?)1), (stale.Status, stale.CurrentDocumentRevision));
        var read = await store.GetCaptureArtifactAsync("doc-1", capture.ArtifactId, Ct);
        Assert.Equal(capture.Manifest, read!.Manifest);
        Assert.Equal(capture.Bytes, read.Bytes);
        Assert.Equal(capture.ArtifactId, (await store.FindCaptureArtifactOperationAsync("op-capture", Ct))!.ArtifactId);
        var listed = Assert.Single(await store.ListRecognitionCapturesAsync("doc-1", Ct));
        // The listed capture keeps revision 0, the document revision it was taken at.
        Assert.Equal((capture.ArtifactId, capture.Manifest, 0L), (listed.ArtifactId, listed.Manifest, listed.CaptureDocumentRevision));
    }

    [Fact]
    public async Task Capture_quota_is_sixteen_per_document()
    {
        var store = await OpenAsync();
        await store.CreateDocumentAsync("doc-1", Drawing, DateTimeOffset.UtcNow, Ct);
        // Each capture id is different, so each artifact id is too, and all sixteen writes at
        // revision 0 succeed.
        for (var i = 0; i < 16; i++)
            Assert.Equal(RecognitionCaptureStoreStatus.Written, (await store.PutCaptureArtifactAsync(Capture("doc-1", "op-" + i, 0, "capture-" + i), Ct)).Status);

        // The seventeenth capture for the same document is refused with CapacityExceeded.
        var over = await store.PutCaptureArtifactAsync(Capture("doc-1", "op-16", 0, "capture-16"), Ct);

        Assert.Equal(RecognitionCaptureStoreStatus.CapacityExceeded, over.Status);
    }

    [Fact]
    public async Task Catalog_pages_documents_by_key_with_capture_counts()
    {
        var store = await OpenAsync();
        var now = DateTimeOffset.UtcNow;
        // Three documents share Drawing. doc-other uses a second drawing so that the filter can be
        // seen leaving it out.
        foreach (var id in new[] { "doc-a", "doc-b", "doc-c" }) await store.CreateDocumentAsync(id, Drawing, now, Ct);
        await store.CreateDocumentAsync("doc-other", Sha("drawing-2"), now, Ct);
        await store.PutCaptureArtifactAsync(Capture("doc-b", "op-capture", 0), Ct);

        // Page size 2 with no cursor returns the first two ids in key order, each with its capture
        // count.
        var first = await store.ListRecognitionDocumentsAsync(Drawing, null, 2, Ct);
        // The cursor is the last id of the previous page, so this page starts after doc-b.
        var second = await store.ListRecognitionDocumentsAsync(Drawing, first.NextDocumentId, 2, Ct);

        Assert.Equal(new[] { ("doc-a", 0), ("doc-b", 1) }, first.Items.Select(x => (x.Document.Id, x.CaptureCount)));
        Assert.Equal("doc-b", first.NextDocumentId);
        // The last page returns no next cursor.
        Assert.Equal(("doc-c", (string?)null), (Assert.Single(second.Items).Document.Id, second.NextDocumentId));
        // With no drawing filter, all four documents are listed. A page size of 50 is accepted and
        // 51 throws.
        Assert.Equal(4, (await store.ListRecognitionDocumentsAsync(null, null, 50, Ct)).Items.Count);
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => store.ListRecognitionDocumentsAsync(null, null, 51, Ct));
    }

    [Fact]
    public async Task Run_begins_completes_serves_artifacts_and_feeds_text_correction()
    {
        var store = await OpenAsync();
        var now = DateTimeOffset.UtcNow;
        await store.CreateDocumentAsync("doc-1", Drawing, now, Ct);
        var capture = Capture("doc-1", "op-capture", 0);
        await store.PutCaptureArtifactAsync(capture, Ct);
        // The run expects document revision 0 and points at the stored capture.
        var run = Run("run-1", "op-run", "mapping-run-1", 0, capture, now);
        // Evidence files for the run. Artifact types a .png name as an image and every other name
        // as JSON.
        var evidence = new[] { Artifact("result.json", "{}"), Artifact("image.png", "png"), Artifact("image-initial.png", "png0") };

        var begun = await store.BeginRunAsync(run, Ct);
        var replay = await store.BeginRunAsync(run, Ct);
        // Completing run-1 stores its review under mapping-run-1 and moves the document to
        // revision 1.
        var done = await store.CompleteRunAsync("doc-1", "run-1", Review(capture.Manifest.Sha256, "mapping-run-1"), evidence, now, Ct);
        // A new run that still expects revision 0 has fallen behind that completion, so it is a
        // revision conflict.
        var stale = await store.BeginRunAsync(run with { RunId = "run-3", OperationId = "op-run-3", MappingId = "mapping-run-3" }, Ct);
        // The text correction expects revision 1 and names run-1, its mapping and review revision
        // 0 as its source.
        var correction = run with
        {
            RunId = "run-2", OperationId = "op-correct", MappingId = "mapping-run-2", ExpectedDocumentRevision = 1,
            Stage = "text_correction", SourceRunId = "run-1", SourceMappingId = "mapping-run-1", SourceReviewRevision = 0
        };
        var correctionBegun = await store.BeginRunAsync(correction, Ct);
        // Completing a text correction takes only artifacts and no review. It reports result
        // revision 1, the same revision it began at.
        var corrected = await store.CompleteTextCorrectionRunAsync("doc-1", "run-2",
            [Artifact("source.json", "{}"), Artifact("result.json", "[]"), Artifact("request.json", "{\"r\":1}"), Artifact("response.json", "{\"s\":1}")], now, Ct);

        Assert.Equal((RecognitionRunWriteStatus.Written, RecognitionRunWriteStatus.AlreadyApplied), (begun.Status, replay.Status));
        Assert.Equal((RecognitionRunWriteStatus.Written, "completed", (long?)1), (done.Status, done.Run!.Status, done.Run.ResultDocumentRevision));
        Assert.Equal(RecognitionRunWriteStatus.RevisionConflict, stale.Status);
        Assert.Equal(RecognitionRunWriteStatus.Written, correctionBegun.Status);
        Assert.Equal((RecognitionRunWriteStatus.Written, (long?)1), (corrected.Status, corrected.Run!.ResultDocumentRevision));
        // Each run keeps its own artifacts, so result.json reads back differently for run-1 and
        // run-2.
        Assert.Equal("{}"u8.ToArray(), await store.ReadRunArtifactAsync("doc-1", "run-1", "result.json", Ct));
        Assert.Equal("[]"u8.ToArray(), await store.ReadRunArtifactAsync("doc-1", "run-2", "result.json", Ct));
        // An artifact name the run never stored reads back as null.
        Assert.Null(await store.ReadRunArtifactAsync("doc-1", "run-1", "missing.json", Ct));
        var review = await store.LoadReviewAsync("doc-1", "region-1", "mapping-run-1", Ct);
        // A review stored by a run completion is marked worker_execution and keeps the run id.
        Assert.Equal(("worker_execution", "run-1"), (review!.EvidenceOrigin, review.RunId));
        // The ids are sorted before comparing so the check does not depend on the order the list
        // comes back in.
        Assert.Equal(new[] { "run-1", "run-2" }, (await store.ListRunsAsync("doc-1", Ct)).Select(x => x.RunId).Order());
    }

    [Fact]
    public async Task Restart_revalidates_the_file_and_interrupts_running_runs()
    {
        var store = await OpenAsync();
        var now = DateTimeOffset.UtcNow;
        await store.CreateDocumentAsync("doc-1", Drawing, now, Ct);
        var capture = Capture("doc-1", "op-capture", 0);
        await store.PutCaptureArtifactAsync(capture, Ct);
        // run-1 is still running when the store is opened again below.
        await store.BeginRunAsync(Run("run-1", "op-run", "mapping-run-1", 0, capture, now), Ct);

        // A second store on the same file acts as the host after a restart.
        var restarted = await OpenAsync();
        // Every run still in the running state is marked interrupted, with this time as its finish
        // time.
        await restarted.InterruptRunningRunsAsync(now.AddSeconds(1), Ct);

        Assert.Equal("ok", await restarted.CheckIntegrityAsync(Ct));
        var run = await restarted.FindRunOperationAsync("op-run", Ct);
        // The run now shows interrupted, error code host_restarted, and a finish time one second
        // after now.
        Assert.Equal(("interrupted", "host_restarted", (DateTimeOffset?)now.AddSeconds(1)), (run!.Status, run.ErrorCode, run.FinishedAt));
    }

    [Fact]
    public async Task Initialize_refuses_foreign_or_altered_files()
    {
        Directory.CreateDirectory(_directory);
        var foreign = Path.Combine(_directory, "foreign.db");
        // A file holding only an unrelated table is not a recognition store.
        Exec(foreign, "CREATE TABLE other(x);");
        // Creates the real schema first, so that dropping one of its indexes on the next line
        // leaves a file that no longer matches.
        await OpenAsync();
        Exec(DatabasePath, "DROP INDEX recognition_run_history;");

        var unready = new SqliteRecognitionReviewStore(new LocalStoreOptions(foreign));
        // Both the foreign file and the altered file make InitializeAsync throw
        // LocalStoreSchemaException.
        await Assert.ThrowsAsync<LocalStoreSchemaException>(() => unready.InitializeAsync(Ct));
        await Assert.ThrowsAsync<LocalStoreSchemaException>(() => new SqliteRecognitionReviewStore(new LocalStoreOptions(DatabasePath)).InitializeAsync(Ct));
        // A store whose initialization failed refuses reads with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => unready.GetDocumentAsync("doc-1", Ct));
    }

    [Fact]
    public async Task Source_plan_is_frozen_from_the_confirmed_review()
    {
        var store = await OpenAsync();
        // PlanAsync leaves the document at revision 2 with line-1 confirmed.
        var (plan, _) = await PlanAsync(store, DateTimeOffset.UtcNow);
        var stored = new StoredRecognizedSourcePlan(plan, Sha("plan-request"));

        // Reports current revision 2, the revision the plan was frozen at, so storing a plan does
        // not move the document on.
        var put = await store.PutSourcePlanAsync(stored, Ct);
        var replay = await store.PutSourcePlanAsync(stored, Ct);
        // The same plan under a different request hash is an identity conflict.
        var otherRequest = await store.PutSourcePlanAsync(stored with { RequestSha256 = Sha("other") }, Ct);

        Assert.Equal((RecognitionStoreWriteStatus.Written, (long?)2), (put.Status, put.CurrentDocumentRevision));
        Assert.Equal(RecognitionStoreWriteStatus.AlreadyApplied, replay.Status);
        Assert.Equal(RecognitionStoreWriteStatus.IdentityConflict, otherRequest.Status);
        Assert.Equal(plan.PlanSha256, (await store.GetSourcePlanAsync("doc-1", plan.Id, Ct))!.Plan.PlanSha256);
        Assert.Equal(plan.Id, Assert.Single(await store.ListSourcePlansAsync("doc-1", Ct)).Plan.Id);
        Assert.Equal(plan.Id, (await store.FindSourcePlanOperationAsync("op-plan", Ct))!.Plan.Id);
        // A plan frozen before the review moved on is refused as a revision conflict.
        var (late, _) = await PlanAsync(store, DateTimeOffset.UtcNow, create: false, planId: "plan-2", operationId: "op-plan-2");
        // Expects document revision 2 and review revision 1, the state the late plan was frozen
        // from.
        await store.CommitReviewChangeAsync("doc-1", 2, "region-1", "mapping-1", 1, "op-exclude", CadRecognitionReviewChange.Exclude("line-1", true), DateTimeOffset.UtcNow, Ct);
        Assert.Equal(RecognitionStoreWriteStatus.RevisionConflict, (await store.PutSourcePlanAsync(new(late, Sha("late")), Ct)).Status);
    }

    [Fact]
    public async Task Preview_adoption_generation_receipt_and_audit_are_recorded()
    {
        var store = await OpenAsync();
        var now = DateTimeOffset.UtcNow;
        var (plan, _) = await PlanAsync(store, now);
        // The plan is stored first because the preview, adoption and generation below all refer to
        // it.
        await store.PutSourcePlanAsync(new(plan, Sha("plan-request")), Ct);
        // The measurement repeats the plan's id, hash, instance, activation epoch and
        // fingerprints, and measures line-1 at the review's bounds.
        var measurement = new CadRecognizedSourceMeasurement(CadRecognizedSourcePreview.NativeSchema, plan.Id, plan.PlanSha256, plan.DrawingInstanceId,
            plan.ActivationEpoch, plan.SourceFingerprint, plan.Style.Fingerprint, Sha("tool"), Sha("context"), 100, 100, true, now,
            [new CadRecognizedSourceMeasuredRow("line-1", Bounds(0, 0, 10, 2), [])]);
        // One session id links the preview to its adoption.
        var session = Guid.NewGuid().ToString("N");
        var preview = CadRecognizedSourcePreview.Create(plan, "preview-1", "op-preview", "client-1", measurement, "autocad_transient", session, now, now);
        // The adoption carries the preview's hash, and the generation is built on both.
        var adoption = CadRecognizedSourceAdoption.Create(plan, preview, "adoption-1", "op-adopt", "client-1", session, preview.PreviewSha256, true, measurement, now);
        var generation = CadRecognizedSourceGeneration.Create(plan, preview, adoption, "generation-1", "op-generation", "client-1", measurement, now);
        var target = new CadRecognizedSourceTarget("line-1", "3B", plan.Rows[0].ObjectType, plan.Rows[0].TextSha256, Sha("target"), measurement.Rows[0].Bounds);
        // Built with an empty receipt hash so that ComputeHash can run over the other fields. The
        // next statement then sets the result.
        var unsigned = new CadRecognizedSourceReceipt(generation.Id, generation.GenerationSha256, plan.Id, plan.PlanSha256, Drawing, "instance-1", 1,
            "committed", plan.SourceFingerprint, plan.SourceFingerprint, 100, 101, generation.AuthorizedAt, null, [target], "");
        var receipt = unsigned with { ReceiptSha256 = CadRecognizedSourceReceipt.ComputeHash(unsigned) };
        // One observed target whose hashes are taken from this generation and this receipt.
        var audit = CadRecognizedSourceAudit.Create(plan, generation, receipt, "audit-1", "op-audit", Drawing, "instance-1", 1, DateTimeOffset.UtcNow, true, "present",
            [new CadRecognizedSourceObservedTarget("line-1", "3B", Sha("target"), generation.GenerationSha256, receipt.ReceiptSha256)], DateTimeOffset.UtcNow);

        var previewPut = await store.PutSourcePreviewAsync(new(preview, Sha("preview-request")), Ct);
        // Adoption and generation are each stored together with the measurement.
        var adoptionPut = await store.PutSourceAdoptionAsync(new(adoption, Sha("adopt-request")), measurement, Ct);
        var generationPut = await store.PutSourceGenerationAsync(new(generation, Sha("generation-request")), measurement, Ct);
        var generationReplay = await store.PutSourceGenerationAsync(new(generation, Sha("generation-request")), measurement, Ct);
        var receiptPut = await store.PutSourceReceiptAsync(new("doc-1", "op-receipt", "client-1", receipt, Sha("receipt-request"), now), Ct);
        var auditPut = await store.PutSourceAuditAsync(new(audit, Sha("audit-request")), Ct);
        // The orphan names a generation that was never stored. Its hash is recomputed after the
        // change, so the refusal can only come from the missing generation, which is answered
        // NotFound.
        var orphanAudit = audit with { Id = "audit-2", OperationId = "op-audit-2", GenerationId = "generation-x" };
        var orphan = await store.PutSourceAuditAsync(new(orphanAudit with { AuditSha256 = CadRecognizedSourceAudit.ComputeHash(orphanAudit) }, Sha("orphan")), Ct);

        Assert.Equal(new[] { RecognitionStoreWriteStatus.Written, RecognitionStoreWriteStatus.Written, RecognitionStoreWriteStatus.Written, RecognitionStoreWriteStatus.AlreadyApplied, RecognitionStoreWriteStatus.Written, RecognitionStoreWriteStatus.Written },
            new[] { previewPut.Status, adoptionPut.Status, generationPut.Status, generationReplay.Status, receiptPut.Status, auditPut.Status });
        Assert.Equal(RecognitionStoreWriteStatus.NotFound, orphan.Status);
        Assert.Equal(preview.PreviewSha256, (await store.GetSourcePreviewAsync("doc-1", "preview-1", Ct))!.Preview.PreviewSha256);
        // The adoption is read back by preview id, not by adoption id.
        Assert.Equal(adoption, (await store.GetSourceAdoptionAsync("doc-1", "preview-1", Ct))!.Adoption);
        Assert.Equal(generation, (await store.GetSourceGenerationAsync("doc-1", "generation-1", Ct))!.Generation);
        Assert.Equal("generation-1", Assert.Single(await store.ListSourceGenerationsAsync("doc-1", Ct)).Generation.Id);
        Assert.Equal(receipt.ReceiptSha256, (await store.GetSourceReceiptAsync("doc-1", "generation-1", Ct))!.Receipt.ReceiptSha256);
        var latest = await store.GetLatestSourceAuditAsync("doc-1", "generation-1", Ct);
        // The single audit row reports target_and_receipt_match for the target observed against
        // this generation and receipt.
        Assert.Equal("target_and_receipt_match", Assert.Single(latest!.Audit.Rows).Status);
        Assert.Equal("audit-1", Assert.Single(await store.ListSourceAuditsAsync("doc-1", "generation-1", Ct)).Audit.Id);
        // Once the review moves on, a new preview of the old plan is a revision conflict.
        await store.CommitReviewChangeAsync("doc-1", 2, "region-1", "mapping-1", 1, "op-exclude", CadRecognitionReviewChange.Exclude("line-1", true), DateTimeOffset.UtcNow, Ct);
        // A rollback_only preview with no session and no expiry, built from the plan that is now
        // outdated.
        var late = CadRecognizedSourcePreview.Create(plan, "preview-2", "op-preview-2", "client-1", measurement, "rollback_only", null, null, now);
        Assert.Equal(RecognitionStoreWriteStatus.RevisionConflict, (await store.PutSourcePreviewAsync(new(late, Sha("late")), Ct)).Status);
    }

    /// <summary>
    /// Document at revision 0, one capture, the initial review (revision 1) and its confirmed line
    /// (revision 2), then a plan built from that confirmed source.
    /// </summary>
    private static async Task<(CadRecognizedSourcePlan Plan, StoredRecognitionCaptureArtifact Capture)> PlanAsync(SqliteRecognitionReviewStore store, DateTimeOffset now,
        bool create = true, string planId = "plan-1", string operationId = "op-plan")
    {
        // The capture record is built on every call so its artifact id is available even when
        // create is false. That id depends only on the document id and the capture id.
        var capture = Capture("doc-1", "op-capture", 0);
        // With create false, the call reuses the document, capture and confirmed review set up by
        // an earlier call.
        if (create)
        {
            await store.CreateDocumentAsync("doc-1", Drawing, now, Ct);
            await store.PutCaptureArtifactAsync(capture, Ct);
            await store.PutInitialReviewAsync("doc-1", 0, "op-put", Review(capture.Manifest.Sha256), now, Ct);
            // Confirming line-1 with review revision 0 expected moves the document to revision 2.
            await store.CommitReviewChangeAsync("doc-1", 1, "region-1", "mapping-1", 0, "op-confirm", CadRecognitionReviewChange.Confirm("line-1", [], now), now, Ct);
        }
        // Loads the review as it stands now, so a plan made after a later change carries the newer
        // review revision.
        var stored = (await store.LoadReviewAsync("doc-1", "region-1", "mapping-1", Ct))!;
        // Freezes only line-1, the confirmed line, at the review's current revision.
        var source = stored.Review.FreezeConfirmedSource(stored.Review.Revision, ["line-1"]);
        var line = source.Lines[0];
        var style = new CadRecognizedSourceStyle("11", "Standard", "txt.shx", "", 1, 0, false, "{}", "");
        // The style fingerprint is computed from the style and then written back into it.
        style = style with { Fingerprint = CadRecognizedSourcePlan.ComputeStyleHash(style) };
        // The plan carries the stored document revision, and its assignment ties line-1's content
        // version and confirmed text hash to member-1. Once the review moves the document on,
        // storing this plan or a preview of it is a revision conflict.
        var plan = CadRecognizedSourcePlan.Create(planId, "doc-1", operationId, capture.ArtifactId, Sha("source"), stored.Document.Revision, source, Drawing, "instance-1", 1,
            "1F", "original", new(0, 0, 0), style, [new CadRecognizedSourceMember("member-1", "2A", Sha("member-1"), Bounds(1, 0.5, 9, 1.5))],
            [new CadRecognizedSourceAssignment("line-1", line.ContentVersion, line.Confirmation!.TextSha256, ["member-1"], now)], now);
        return (plan, capture);
    }

    /// <summary>
    /// Each call opens a new store object on the same file, so a second call reopens the file the
    /// way a restarted host would.
    /// </summary>
    private async Task<SqliteRecognitionReviewStore> OpenAsync()
    {
        var store = new SqliteRecognitionReviewStore(new LocalStoreOptions(DatabasePath));
        await store.InitializeAsync(Ct);
        return store;
    }

    private static void Exec(string path, string sql)
    {
        // Pooling is off so the connection really closes on dispose, and the file can be changed
        // or deleted straight afterwards.
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// One candidate and one visual line, both reading HELLO at the same bounds, tied to the given
    /// capture hash and mapping.
    /// </summary>
    private static CadRecognitionReview Review(string captureSha256, string mappingId = "mapping-1")
    {
        var bounds = Bounds(0, 0, 10, 2);
        return CadRecognitionReview.Create("region-1", captureSha256, mappingId,
            [CadRecognitionCandidate.Create("candidate-1", CadRecognitionRoute.Ocr, "HELLO", 0.9, bounds, 0)],
            [CadRecognitionVisualLine.Create("line-1", "HELLO", bounds, 0, ["candidate-1"])]);
    }

    private static StoredRecognitionCaptureArtifact Capture(string documentId, string operationId, long expectedRevision, string captureId = "capture-1")
    {
        var bytes = Encoding.UTF8.GetBytes("capture image " + captureId);
        // The artifact id is "capture_artifact_" plus the first 32 hex characters of
        // Sha("doc-1/capture-1") for the defaults, so the same document and capture pair always
        // gives the same id. The manifest records the byte length and the SHA-256 of the bytes.
        return new("capture_artifact_" + Sha(documentId + "/" + captureId)[..32], documentId, operationId, "client-1", expectedRevision,
            new RecognitionCaptureManifest(captureId, "region-1", Drawing, bytes.Length, Sha(bytes)), bytes, DateTimeOffset.UtcNow);
    }

    private static StoredRecognitionRun Run(string runId, string operationId, string mappingId, long expectedRevision, StoredRecognitionCaptureArtifact capture, DateTimeOffset now)
    {
        const string configuration = "{\"language\":\"zh\"}";
        // A run in the running state with a 60-second timeout. Its request hash includes the run
        // id, so every run differs.
        return new(runId, capture.DocumentId, operationId, "client-1", expectedRevision, capture.ArtifactId, "region-1", mappingId,
            Sha("geometry"), Sha(configuration), configuration, Sha("request-" + runId), Sha("worker-build"), Sha("worker-manifest"),
            "running", null!, now, null, null, []) { TimeoutSeconds = 60 };
    }

    private static RecognitionRunArtifactBytes Artifact(string name, string content)
    {
        var bytes = Encoding.UTF8.GetBytes(content);
        // Names ending in .png get image/png and every other name gets application/json. The
        // descriptor records the length and hash of the bytes.
        return new(new(name, name.EndsWith(".png", StringComparison.Ordinal) ? "image/png" : "application/json", bytes.Length, Sha(bytes)), bytes);
    }

    /// <summary>
    /// Flat bounds at z 0.
    /// </summary>
    private static CadBounds3 Bounds(double minX, double minY, double maxX, double maxY) => new(new(minX, minY, 0), new(maxX, maxY, 0));

    private static string Sha(string value) => Sha(Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// Lowercase hex SHA-256, always 64 characters.
    /// </summary>
    private static string Sha(byte[] value) => Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();
}
