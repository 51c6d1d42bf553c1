/*
 * Writes one recognition capture artifact to SQLite at most once per operation ID. All reads and
 * the insert share one connection and transaction. Any early return leaves the transaction
 * uncommitted, so it rolls back when disposed and nothing is written. The result carries the
 * document's current revision whenever the document exists, so a caller can see where the document
 * stands after a rejection.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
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
    /// Stores one capture per operation inside a single transaction. The checks run in a fixed
    /// order, so a repeated operation reports AlreadyApplied or IdentityConflict before any revision or
    /// limit check can reject it.
    /// </summary>
    public async Task<RecognitionCaptureStoreResult> CommitCaptureOnceAsync(
        StoredRecognitionCaptureArtifact artifact,
        CancellationToken token = default)
    {
        Ready();
        ArgumentNullException.ThrowIfNull(artifact);
        // The payload is copied before validation so that what gets checked is exactly what gets
        // inserted, even if the caller's buffer changes afterwards.
        artifact = artifact with
        {
            Bytes = artifact.Bytes?.ToArray()
        };
        ValidateCapture(artifact);
        token.ThrowIfCancellationRequested();
        // The connection is declared outside the try so the finally block can dispose it. The
        // transaction's using scope closes first, when the try block exits.
        SqliteConnection? c = null;
        try
        {
            c = await OpenAsync(token).ConfigureAwait(false);
            using var transaction = c.BeginTransaction();
            var document = await Document(c, transaction, artifact.DocumentId, token).ConfigureAwait(false);
            if (document is null)
            {
                return new(RecognitionCaptureStoreStatus.NotFound, null);
            }

            // This runs before the operation lookup, so even a replay must pass the document
            // ledger check.
            await VerifyDocumentLedger(c, transaction, document, token).ConfigureAwait(false);
            // A stored row for this operation settles the outcome. A matching replay returns
            // AlreadyApplied with the current revision even if the document has moved on since.
            var existing = await ReadCapture(c, transaction, "operation_id=$op", token,
                ("$op", artifact.OperationId)).ConfigureAwait(false);
            if (existing is not null)
            {
                return new(SameCaptureOperation(existing, artifact)
                    ? RecognitionCaptureStoreStatus.AlreadyApplied
                    : RecognitionCaptureStoreStatus.IdentityConflict, document.Revision);
            }

            // A capture made against a different drawing is refused as an identity conflict, not a
            // revision conflict.
            if (document.DrawingIdentity != artifact.Manifest.DrawingIdentity)
            {
                return new(RecognitionCaptureStoreStatus.IdentityConflict, document.Revision);
            }

            // An operation ID may belong to only one kind of record. The counts from eight other
            // tables are summed, so any hit anywhere gives a nonzero total. For example, one
            // matching run row gives 1, which is an IdentityConflict.
            var operationUse = await Scalar(c, transaction,
                """
SELECT (SELECT COUNT(*) FROM recognition_events WHERE operation_id=$op)+(SELECT COUNT(*) FROM recognition_runs WHERE operation_id=$op)+(SELECT COUNT(*) FROM recognition_source_plans WHERE operation_id=$op)+(SELECT COUNT(*) FROM recognition_source_previews WHERE operation_id=$op)+(SELECT COUNT(*) FROM recognition_source_adoptions WHERE operation_id=$op)+(SELECT COUNT(*) FROM recognition_source_generations WHERE operation_id=$op)+(SELECT COUNT(*) FROM recognition_source_receipts WHERE operation_id=$op)+(SELECT COUNT(*) FROM recognition_source_audits WHERE operation_id=$op);
""",
                token, ("$op", artifact.OperationId)).ConfigureAwait(false);
            if (Convert.ToInt64(operationUse) != 0)
            {
                return new(RecognitionCaptureStoreStatus.IdentityConflict, document.Revision);
            }

            // A clash is either the same artifact ID or the same capture ID already stored for
            // this document.
            var clashes = await Scalar(c, transaction,
                """
SELECT COUNT(*) FROM recognition_capture_artifacts WHERE artifact_id=$a OR (document_id=$d AND capture_id=$c);
""",
                token,
                ("$a", artifact.ArtifactId), ("$d", artifact.DocumentId),
                ("$c", artifact.Manifest.CaptureId)).ConfigureAwait(false);
            if (Convert.ToInt64(clashes) != 0)
            {
                return new(RecognitionCaptureStoreStatus.IdentityConflict, document.Revision);
            }

            // The revision is compared only after all identity checks pass. A stale client
            // therefore gets RevisionConflict together with the current revision it can retry
            // against.
            if (document.Revision != artifact.ExpectedDocumentRevision)
            {
                return new(RecognitionCaptureStoreStatus.RevisionConflict, document.Revision);
            }

            var storedCount = await Scalar(c, transaction,
                """
SELECT COUNT(*) FROM recognition_capture_artifacts WHERE document_id=$d;
""",
                token, ("$d", artifact.DocumentId)).ConfigureAwait(false);
            // The comparison uses >=, so the count that is already stored decides the outcome.
            // With a limit of 3 and 3 rows stored, the fourth capture is refused.
            if (Convert.ToInt64(storedCount) >= CaptureDocumentLimit)
            {
                return new(RecognitionCaptureStoreStatus.CapacityExceeded, document.Revision);
            }

            // The manifest is stored as JSON using the CaptureJson options. stored_at goes through
            // Timestamp rather than being bound directly.
            await Execute(c, transaction,
                """
INSERT INTO recognition_capture_artifacts
    (artifact_id,document_id,capture_id,operation_id,client_instance_id,expected_document_revision,manifest_json,payload,stored_at)
VALUES ($a,$d,$c,$op,$client,$rev,$json,$bytes,$at);
""",
                token,
                ("$a", artifact.ArtifactId), ("$d", artifact.DocumentId),
                ("$c", artifact.Manifest.CaptureId), ("$op", artifact.OperationId),
                ("$client", artifact.ClientInstanceId), ("$rev", artifact.ExpectedDocumentRevision),
                ("$json", JsonSerializer.Serialize(artifact.Manifest, CaptureJson)),
                ("$bytes", artifact.Bytes), ("$at", Timestamp(artifact.StoredAt))).ConfigureAwait(false);
            // A cancellation caught here, after the insert, skips the commit, so the insert rolls
            // back with the transaction.
            token.ThrowIfCancellationRequested();
            transaction.Commit();
            return new(RecognitionCaptureStoreStatus.Written, document.Revision);
        }
        finally
        {
            if (c is not null)
            {
                await c.DisposeAsync().ConfigureAwait(false);
            }
        }
    }
}
