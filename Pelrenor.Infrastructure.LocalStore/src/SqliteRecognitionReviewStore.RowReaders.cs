/*
 * Reads rows back from the SQLite store and checks each one against its own stored metadata before
 * handing it out. Capture artifacts, generation history records and run artifacts are each
 * compared with a recorded length, hash or indexed column. A payload that disagrees with its index
 * is raised as corruption rather than returned as a partial or empty result.
 */
using System.Data;
using System.Globalization;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Pelrenor.Application;
namespace Pelrenor.Infrastructure.LocalStore;
public sealed partial class SqliteRecognitionReviewStore:IRecognitionCatalogStore,IRecognitionReviewStore,IRecognitionCaptureArtifactStore,IRecognitionRunStore,IRecognizedSourceGenerationStore,IRecognizedSourcePlanStore,IRecognizedSourcePreviewStore{
/// <summary>
/// Only the first matching row is read, and no row gives null. The length(payload) column is
/// checked before the blob is read, so the payload must be 1 to CaptureByteLimit bytes. The
/// manifest text is capped at 2048 characters. After ValidateCapture, the capture_id column must
/// equal the manifest's CaptureId. Any other failure is wrapped as corruption, but cancellation and
/// SqliteException pass through unchanged.
/// </summary>
private static async Task<StoredRecognitionCaptureArtifact?> CaptureAsync(SqliteConnection connection,SqliteTransaction? transaction,string predicate,(string name,object value)[]parameters,CancellationToken token){await using var command=Command(connection,transaction,"SELECT artifact_id,document_id,capture_id,operation_id,client_instance_id,expected_document_revision,manifest_json,length(payload),payload,stored_at FROM recognition_capture_artifacts WHERE "+predicate,parameters);await using var reader=await command.ExecuteReaderAsync(token).ConfigureAwait(false);if(!await reader.ReadAsync(token).ConfigureAwait(false))return null;try{var length=reader.GetInt64(7);if(length<=0||length>CaptureByteLimit)throw new InvalidDataException("Capture payload length is invalid.");var metadataText=reader.GetString(6);if(metadataText.Length>2048)throw new InvalidDataException("Capture metadata length is invalid.");var manifest=JsonSerializer.Deserialize<RecognitionCaptureManifest>(metadataText,CaptureJson)??throw new JsonException();var payload=(byte[])reader.GetValue(8);var decoded=new StoredRecognitionCaptureArtifact(reader.GetString(0),reader.GetString(1),reader.GetString(3),reader.GetString(4),reader.GetInt64(5),manifest,payload,DateTimeOffset.Parse(reader.GetString(9),CultureInfo.InvariantCulture));ValidateCapture(decoded);if(reader.GetString(2)!=manifest.CaptureId)throw new InvalidDataException("Capture index differs.");return decoded;}catch(Exception exception)when(exception is not OperationCanceledException and not SqliteException){throw new LocalStoreCorruptionException("采集工件或摘要损坏；不会提供截断或空成功结果。",exception);}}
/// <summary>
/// Decodes only the first row. The payload text is budget-checked and its hash compared with
/// payload_hash before it is deserialized. Its id, document, operation and timestamp must then
/// match column 0, document_id, operation_id and the time column, which is observed_at for audits
/// and created_at otherwise. Generations must also match plan_id and audits generation_id, while
/// receipts have no parent check. These mismatches throw InvalidDataException unwrapped.
/// </summary>
private static async Task<T?> One<T>(SqliteConnection c,SqliteTransaction? t,string table,string predicate,CancellationToken token,params(string name,object value)[]args)where T:class{await using var command=Command(c,t,$"SELECT * FROM {table} WHERE {predicate};",args);await using var r=await command.ExecuteReaderAsync(token);return await r.ReadAsync(token)?Decode(r,table):null;static T Decode(SqliteDataReader r,string table){var textOrdinal=r.GetOrdinal("payload_json");var hashOrdinal=r.GetOrdinal("payload_hash");var text=r.GetString(textOrdinal);Budget(text);if(RecognitionReviewStorage.Hash(text)!=r.GetString(hashOrdinal))throw new InvalidDataException("Generation history payload changed.");var payload=JsonSerializer.Deserialize<T>(text,SourcePlanJson)??throw new InvalidDataException("Generation history missing.");var indexed=payload switch{StoredRecognizedSourceGeneration generation=>(generation.Generation.Id,generation.Generation.DocumentId,generation.Generation.OperationId,Timestamp(generation.Generation.AuthorizedAt)),StoredRecognizedSourceReceipt receipt=>(receipt.Receipt.GenerationId,receipt.DocumentId,receipt.OperationId,Timestamp(receipt.RegisteredAt)),StoredRecognizedSourceAudit audit=>(audit.Audit.Id,audit.Audit.DocumentId,audit.Audit.OperationId,Timestamp(audit.Audit.ObservedAt)),_=>throw new InvalidDataException("Unknown generation history type.")};var timeColumn=table=="recognition_source_audits"?"observed_at":"created_at";if(indexed!=(r.GetString(0),r.GetString(r.GetOrdinal("document_id")),r.GetString(r.GetOrdinal("operation_id")),r.GetString(r.GetOrdinal(timeColumn))))throw new InvalidDataException("Indexed generation history identity changed.");if((payload is StoredRecognizedSourceGeneration index&&index.Generation.PlanId!=r.GetString(r.GetOrdinal("plan_id")))||(payload is StoredRecognizedSourceAudit auditIndex&&auditIndex.Audit.GenerationId!=r.GetString(r.GetOrdinal("generation_id"))))throw new InvalidDataException("Indexed generation parent identity changed.");return payload;}}
/// <summary>
/// The run record and the payload are read inside one deferred transaction, which is disposed
/// without commit. A missing run or an unknown name returns null, and a duplicated name makes
/// SingleOrDefault throw. The blob must be a byte array whose length and SHA-256 match the run's
/// artifact entry, otherwise it is reported as corruption.
/// </summary>
public async Task<byte[]?>ReadRunArtifactAsync(string documentId,string runId,string name,CancellationToken token){Ready();Id(documentId);Id(runId);ArtifactName(name);await using var connection=await OpenAsync(token).ConfigureAwait(false);SqliteTransaction?transaction=null;try{transaction=connection.BeginTransaction(true);var run=await ReadRun(connection,transaction,"document_id=$d AND run_id=$r",token,("$d",documentId),("$r",runId)).ConfigureAwait(false);var artifact=run?.Artifacts.SingleOrDefault(candidate=>candidate.Name==name);if(artifact is null)return null;if(await Scalar(connection,transaction,"SELECT payload FROM recognition_run_artifacts WHERE run_id=$r AND name=$n;",token,("$r",runId),("$n",name)).ConfigureAwait(false)is not byte[]bytes||bytes.Length!=artifact.ByteLength||HashBytes(bytes)!=artifact.Sha256)throw new LocalStoreCorruptionException("识别运行工件已损坏。",new InvalidDataException());return bytes;}finally{transaction?.Dispose();}}
}
