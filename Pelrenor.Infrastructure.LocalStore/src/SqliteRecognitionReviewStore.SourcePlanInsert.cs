/*
 * Stores a recognized source plan once per operation id, inside one SQLite transaction that both
 * reads and inserts. The plan is serialized before any database work, and its JSON and hash are
 * what get stored. Checks then run in a fixed order: replay or reuse of the operation id, document
 * existence and revision, capture artifact and review existence, review revision, identity match,
 * and per-document capacity. Each failed check returns a status without writing, or throws, so the
 * uncommitted transaction is disposed and nothing is saved.
 */
using System;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Pelrenor.Application;
using Pelrenor.Domain;

namespace Pelrenor.Infrastructure.LocalStore;

public sealed partial class SqliteRecognitionReviewStore : IRecognitionCatalogStore, IRecognitionReviewStore, IRecognitionCaptureArtifactStore, IRecognitionRunStore, IRecognizedSourcePlanStore, IRecognizedSourcePreviewStore, IRecognizedSourceGenerationStore
{
    public async Task<RecognitionStoreWriteResult> StoreSourcePlanAsync(StoredRecognizedSourcePlan stored, CancellationToken token)
    {
        Ready();
        ValidateSourcePlan(stored);
        var plan = stored.Plan;
        var json = JsonSerializer.Serialize(stored, SourcePlanJson);
        // The limit counts UTF-16 characters of the JSON string, not bytes: 4 * 1024 * 1024 =
        // 4,194,304 characters.
        if (json.Length > 4 * 1024 * 1024) throw new ArgumentException("Source plan is too large.");
        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        using var tx = connection.BeginTransaction();
        // This read runs inside the transaction, so the existence check and the later insert see
        // the same state.
        var existing = await ReadSourcePlan(connection, tx, "operation_id=$op", token, ("$op", plan.OperationId)).ConfigureAwait(false);
        // A replay with the same request hash and document is reported as AlreadyApplied without
        // writing. Any other reuse of the operation id is an IdentityConflict.
        if (existing != null) return new(existing.RequestSha256 == stored.RequestSha256 && existing.Plan.DocumentId == plan.DocumentId ? RecognitionStoreWriteStatus.AlreadyApplied : RecognitionStoreWriteStatus.IdentityConflict);
        // Any row in these eight other tables means the operation id already belongs to a
        // different kind of write, which counts as a conflict even though no plan with that id
        // exists.
        if (await Scalar(connection, tx, "SELECT 1 FROM recognition_events WHERE operation_id=$op UNION ALL SELECT 1 FROM recognition_runs WHERE operation_id=$op UNION ALL SELECT 1 FROM recognition_capture_artifacts WHERE operation_id=$op UNION ALL SELECT 1 FROM recognition_source_previews WHERE operation_id=$op UNION ALL SELECT 1 FROM recognition_source_adoptions WHERE operation_id=$op UNION ALL SELECT 1 FROM recognition_source_generations WHERE operation_id=$op UNION ALL SELECT 1 FROM recognition_source_receipts WHERE operation_id=$op UNION ALL SELECT 1 FROM recognition_source_audits WHERE operation_id=$op;", token, ("$op", plan.OperationId)).ConfigureAwait(false) != null) return new(RecognitionStoreWriteStatus.IdentityConflict);
        var document = await Document(connection, tx, plan.DocumentId, token).ConfigureAwait(false);
        if (document == null) return new(RecognitionStoreWriteStatus.NotFound);
        await VerifyDocumentLedger(connection, tx, document, token).ConfigureAwait(false);
        // A revision conflict returns the current document revision so the caller can see what it
        // is behind.
        if (document.Revision != plan.DocumentRevision) return new(RecognitionStoreWriteStatus.RevisionConflict, document.Revision);
        var artifact = await ReadCapture(connection, tx, "document_id=$d AND artifact_id=$a", token, ("$d", plan.DocumentId), ("$a", plan.CaptureArtifactId)).ConfigureAwait(false);
        var review = await Load(connection, tx, plan.DocumentId, plan.RegionId, plan.MappingId, token).ConfigureAwait(false);
        if (artifact == null || review == null) return new(RecognitionStoreWriteStatus.NotFound);
        // This also returns the document revision, not the review revision.
        if (review.Revision != plan.ReviewRevision) return new(RecognitionStoreWriteStatus.RevisionConflict, document.Revision);
        // Only non-excluded lines are frozen, pinned to the revision named in the plan, which was
        // checked just above to equal the current review revision.
        var confirmed = review.FreezeConfirmedSource(plan.ReviewRevision, review.Lines.Where(x => !x.Excluded).Select(x => x.Id));
        // Every frozen line must match its plan row in order and in all four fields: id, text,
        // content version and text hash. A reordered, missing or extra row counts as IdentityConflict, not
        // RevisionConflict.
        if (artifact.Manifest.Sha256 != plan.CaptureSha256 || artifact.Manifest.DrawingIdentity != plan.DrawingIdentity || artifact.Manifest.RegionId != plan.RegionId || confirmed.SourceSha256 != plan.ConfirmedSourceSha256 || !confirmed.Lines.Select(x => (x.Id, x.SourceText, x.ContentVersion, x.Confirmation.TextSha256)).SequenceEqual(plan.Rows.Select(x => (x.LineId, x.Text, x.ContentVersion, x.TextSha256)))) return new(RecognitionStoreWriteStatus.IdentityConflict);
        // A document holds at most 64 plans; the 65th throws instead of removing older ones.
        if (Convert.ToInt64(await Scalar(connection, tx, "SELECT COUNT(*) FROM recognition_source_plans WHERE document_id=$d;", token, ("$d", plan.DocumentId)).ConfigureAwait(false), System.Globalization.CultureInfo.InvariantCulture) >= 64) throw new ArgumentException("Source plan capacity exceeded; old plans are retained.");
        // The stored hash is computed from the same JSON string that is inserted, so the two
        // always match.
        await Execute(connection, tx, "INSERT INTO recognition_source_plans VALUES ($p,$d,$op,$a,$at,$j,$h);", token, ("$p", plan.Id), ("$d", plan.DocumentId), ("$op", plan.OperationId), ("$a", plan.CaptureArtifactId), ("$at", Timestamp(plan.CreatedAt)), ("$j", json), ("$h", RecognitionReviewStorage.Hash(json))).ConfigureAwait(false);
        // Cancellation is checked after the insert but before commit, so a cancelled call leaves
        // no row behind.
        token.ThrowIfCancellationRequested();
        tx.Commit();
        return new(RecognitionStoreWriteStatus.Written, document.Revision);
    }
}
