/*
 * Rebuilds the current recognition review for one document, region and mapping from stored data.
 * It loads the stored initial evidence, then replays the journaled review events in order,
 * checking hashes and revisions at every step. It uses the caller's connection and transaction.
 * Cancellation and SQLite errors pass through unchanged. Any other failure is rethrown as a
 * corruption exception, so a damaged review is never returned.
 */
using Microsoft.Data.Sqlite;
using Pelrenor.Application;
using Pelrenor.Domain;

namespace Pelrenor.Infrastructure.LocalStore;

public sealed partial class SqliteRecognitionReviewStore : IRecognitionCatalogStore, IRecognitionReviewStore, IRecognitionCaptureArtifactStore, IRecognitionRunStore, IRecognizedSourceGenerationStore, IRecognizedSourcePlanStore, IRecognizedSourcePreviewStore
{
    private static async Task<CadRecognitionReview?> ReadReviewAsync(SqliteConnection connection, SqliteTransaction transaction, string documentId, string regionId, string mappingId, CancellationToken token)
    {
        try
        {
            CadRecognitionReview current;
            long revision;
            await using (var cmd = Command(connection, transaction,
                "SELECT initial_json, initial_hash, review_revision FROM recognition_regions WHERE document_id=$d AND region_id=$r AND mapping_id=$m;",
                ("$d", documentId), ("$r", regionId), ("$m", mappingId)))
            await using (var row = await cmd.ExecuteReaderAsync(token).ConfigureAwait(false))
            {
                // No region row means there is no review to rebuild, so the method returns null
                // rather than throwing.
                if (!await row.ReadAsync(token).ConfigureAwait(false)) return null;
                var initialJson = row.GetString(0);
                // The stored initial JSON must hash to the hash stored beside it before it is
                // parsed.
                if (RecognitionReviewStorage.Hash(initialJson) != row.GetString(1)) { throw new InvalidDataException("Initial evidence hash differs."); }
                current = RecognitionReviewStorage.ReadInitial(initialJson);
                revision = row.GetInt64(2);
                if (current.RegionId != regionId || current.MappingId != mappingId) { throw new InvalidDataException("Initial mapping identity differs."); }
            }
            // Re-serializing the parsed initial review must reproduce the payload hash of the
            // journal's 'initial' event, which ties the region row to the journal.
            if ((await Scalar(connection, transaction, "SELECT payload_hash FROM recognition_events WHERE document_id=$d AND region_id=$r AND mapping_id=$m AND kind='initial';", token, ("$d", documentId), ("$r", regionId), ("$m", mappingId)).ConfigureAwait(false)) as string != RecognitionReviewStorage.Hash(RecognitionReviewStorage.Initial(current))) { throw new InvalidDataException("Initial evidence does not match its journal event."); }
            await using var events = Command(connection, transaction,
                "SELECT base_review_revision, result_review_revision, payload_json, payload_hash FROM recognition_events WHERE document_id=$d AND region_id=$r AND mapping_id=$m AND kind='review' ORDER BY result_document_revision;",
                ("$d", documentId), ("$r", regionId), ("$m", mappingId));
            await using var item = await events.ExecuteReaderAsync(token).ConfigureAwait(false);
            var applied = 0;
            while (await item.ReadAsync(token).ConfigureAwait(false))
            {
                // Events must chain: if the current revision is 3, the next event's base revision
                // must be 3. More than 20000 events is rejected.
                if (++applied > 20000 || item.GetInt64(0) != current.Revision) { throw new InvalidDataException("Recognition review history is discontinuous or exceeds its limit."); }
                var json = item.GetString(2);
                if (RecognitionReviewStorage.Hash(json) != item.GetString(3)) { throw new InvalidDataException("Recognition action hash differs."); }
                current = RecognitionReviewStorage.ReadChange(json).Apply(current, current.Revision);
                // The revision produced by the replay must equal the result revision recorded for
                // the event.
                if (current.Revision != item.GetInt64(1)) { throw new InvalidDataException("Recognition action revision differs."); }
            }
            // The replayed revision must equal the region's stored review_revision, which catches
            // journal events missing from the end.
            if (current.Revision != revision) { throw new InvalidDataException("Recognition review revision differs."); }
            return current;
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not SqliteException)
        {
            // The underlying exception is kept as the inner exception.
            throw new LocalStoreCorruptionException("识别校对记录无效；不会使用或覆盖损坏结果。", exception);
        }
    }
}
