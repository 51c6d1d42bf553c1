/*
 * Typed extension methods over the local client's generic command call for a recognition workflow.
 * Each one sends a request with a command name, an operation id, a scope, an expected revision and
 * a payload, and returns the result value. Most go through Execute, which scopes the request to
 * one recognition document. The document listing uses a global catalog scope, and the scoped
 * cancel takes whatever scope the caller gives. Capture upload and download, and run artifact
 * download, are multi-step loops. They move base64 chunks, check each server acknowledgment
 * against local offsets and lengths, and compare lowercase SHA-256 hex digests before trusting the
 * whole.
 */
using System.IO;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrenor.Contracts.Local;
using System.Security.Cryptography;

namespace Pelrenor.Client.Local {
 /// <summary>
 /// Holds no state; every method builds its own request, so calls can run independently, and only
 /// the upload and download loops impose an order of commands.
 /// </summary>
 public static class RecognitionClientExtensions {
  /// <summary>
  /// The caller supplies the operation id here, while append, complete and abort each get a fresh
  /// one; the returned status carries the artifact id and received byte count that the upload loop
  /// resumes from.
  /// </summary>
  public static async Task<RecognitionCaptureArtifactStatusDto> BeginRecognitionCaptureUploadAsync(this LocalClient client, string documentId, long expectedRevision, string operationId, BeginRecognitionCaptureUploadRequestDto payload, CancellationToken token) {
   return (await Execute<BeginRecognitionCaptureUploadRequestDto, RecognitionCaptureArtifactStatusDto>(client, "begin_recognition_capture_upload", documentId, expectedRevision, operationId, payload, token).ConfigureAwait(false)).Value;
  }
  /// <summary>
  /// The payload carries artifact id, byte offset and base64 chunk; the server's status reply is
  /// what the upload loop checks against its own offset.
  /// </summary>
  public static async Task<RecognitionCaptureArtifactStatusDto> AppendRecognitionCaptureUploadAsync(this LocalClient client, string documentId, long expectedRevision, AppendRecognitionCaptureUploadRequestDto payload, CancellationToken token) {
   return (await Execute<AppendRecognitionCaptureUploadRequestDto, RecognitionCaptureArtifactStatusDto>(client, "append_recognition_capture_upload", documentId, expectedRevision, OperationId(), payload, token).ConfigureAwait(false)).Value;
  }
  /// <summary>
  /// Wraps the artifact id in a reference payload; the upload loop sends this only after every byte
  /// is acknowledged.
  /// </summary>
  public static async Task<RecognitionCaptureArtifactStatusDto> CompleteRecognitionCaptureUploadAsync(this LocalClient client, string documentId, long expectedRevision, string artifactId, CancellationToken token) {
   return (await Execute<RecognitionCaptureArtifactReferenceDto, RecognitionCaptureArtifactStatusDto>(client, "complete_recognition_capture_upload", documentId, expectedRevision, OperationId(), new RecognitionCaptureArtifactReferenceDto { ArtifactId = artifactId }, token).ConfigureAwait(false)).Value;
  }
  /// <summary>
  /// Same reference payload as completion; nothing in this class calls it automatically when an
  /// upload check fails.
  /// </summary>
  public static async Task<RecognitionCaptureArtifactStatusDto> AbortRecognitionCaptureUploadAsync(this LocalClient client, string documentId, long expectedRevision, string artifactId, CancellationToken token) {
   return (await Execute<RecognitionCaptureArtifactReferenceDto, RecognitionCaptureArtifactStatusDto>(client, "abort_recognition_capture_upload", documentId, expectedRevision, OperationId(), new RecognitionCaptureArtifactReferenceDto { ArtifactId = artifactId }, token).ConfigureAwait(false)).Value;
  }
  /// <summary>
  /// Read-only lookups in this class pass expected revision 0 and a freshly generated operation id.
  /// </summary>
  public static async Task<RecognitionCaptureArtifactStatusDto> GetRecognitionCaptureArtifactAsync(this LocalClient client, string documentId, string artifactId, CancellationToken token) {
   return (await Execute<RecognitionCaptureArtifactReferenceDto, RecognitionCaptureArtifactStatusDto>(client, "get_recognition_capture_artifact", documentId, 0, OperationId(), new RecognitionCaptureArtifactReferenceDto { ArtifactId = artifactId }, token).ConfigureAwait(false)).Value;
  }
  /// <summary>
  /// Returns one block at the requested offset; DownloadRecognitionCaptureAsync does all checking
  /// of block identity and size.
  /// </summary>
  public static async Task<ReadRecognitionCaptureArtifactResultDto> ReadRecognitionCaptureArtifactAsync(this LocalClient client, string documentId, ReadRecognitionCaptureArtifactRequestDto payload, CancellationToken token) {
   return (await Execute<ReadRecognitionCaptureArtifactRequestDto, ReadRecognitionCaptureArtifactResultDto>(client, "read_recognition_capture_artifact", documentId, 0, OperationId(), payload, token).ConfigureAwait(false)).Value;
  }
  /// <summary>
  /// Serializes the capture once so the same byte array feeds the declared length, the hash, every
  /// chunk and the final comparison. Progress is reported after begin, after each acknowledged
  /// chunk and after completion.
  /// </summary>
  public static async Task<RecognitionCaptureArtifactStatusDto> UploadRecognitionCaptureAsync(this LocalClient client, string documentId, long expectedRevision, string operationId, CadRecognitionCaptureDto capture, CancellationToken token, IProgress<RecognitionCaptureArtifactStatusDto> progress = null) {
   byte[] bytes = CadRecognitionCaptureSerialization.Write(capture);
   var status = await BeginRecognitionCaptureUploadAsync(client, documentId, expectedRevision, operationId, new BeginRecognitionCaptureUploadRequestDto {
    CaptureId = capture.CaptureId, RegionId = capture.RegionId, DrawingIdentity = capture.DrawingIdentity, ByteLength = bytes.Length, Sha256 = Hash(bytes)
   }, token).ConfigureAwait(false);
   if (progress != null) progress.Report(status);
   // A "complete" status at begin ends the upload at once: no chunks are sent and the completion
   // checks below are skipped.
   if (status.Status == "complete") return status;
   // Any status other than "uploading", or a received count outside 0..length, is rejected before
   // a single chunk is sent.
   if (status.Status != "uploading" || status.ReceivedBytes < 0 || status.ReceivedBytes > bytes.Length) throw new InvalidDataException("Capture upload state is invalid.");
   // Resumes from what the server already holds, e.g. with 10000 bytes and 4000 reported received,
   // the first chunk starts at offset 4000.
   int offset = status.ReceivedBytes;
   while (offset < bytes.Length) {
    token.ThrowIfCancellationRequested();
    // The last chunk is just the remainder, so no chunk exceeds ChunkBytes or runs past the end of
    // the array.
    int count = Math.Min(RecognitionCaptureArtifactLimits.ChunkBytes, bytes.Length - offset);
    var updated = await AppendRecognitionCaptureUploadAsync(client, documentId, expectedRevision, new AppendRecognitionCaptureUploadRequestDto { ArtifactId = status.ArtifactId, Offset = offset, Base64 = Convert.ToBase64String(bytes, offset, count) }, token).ConfigureAwait(false);
    // Each reply must name the same artifact, still be "uploading", and report exactly offset +
    // count received; a server that reports "complete" mid-loop therefore fails here.
    if (updated.ArtifactId != status.ArtifactId || updated.Status != "uploading" || updated.ReceivedBytes != offset + count) throw new InvalidDataException("Capture upload acknowledgment differs.");
    offset += count;
    if (progress != null) progress.Report(updated);
   }
   // Completion uses the artifact id from begin, which every acknowledgment was already checked to
   // match.
   status = await CompleteRecognitionCaptureUploadAsync(client, documentId, expectedRevision, status.ArtifactId, token).ConfigureAwait(false);
   // The server's final view must match the local one in digest, length, capture and region ids,
   // and the usable flag computed by local validation; a mismatch throws without aborting the
   // artifact.
   if (status.Status != "complete" || status.Sha256 != Hash(bytes) || status.ByteLength != bytes.Length || status.CaptureId != capture.CaptureId || status.RegionId != capture.RegionId || status.Usable != CadRecognitionCaptureValidation.IsUsable(capture)) throw new InvalidDataException("Capture completion differs.");
   if (progress != null) progress.Report(status);
   return status;
  }
  /// <summary>
  /// Downloads a completed capture artifact in blocks, reassembles it, verifies the digest and
  /// deserializes it.
  /// </summary>
  public static async Task<CadRecognitionCaptureDto> DownloadRecognitionCaptureAsync(this LocalClient client, string documentId, string artifactId, CancellationToken token) {
   var status = await GetRecognitionCaptureArtifactAsync(client, documentId, artifactId, token).ConfigureAwait(false);
   // Length must be between 1 and 8388608 bytes (8 MiB); zero-length artifacts are refused, and
   // the bound also caps the stream's initial capacity.
   if (status.Status != "complete" || status.ByteLength <= 0 || status.ByteLength > 8388608) throw new InvalidDataException("Capture artifact is not complete.");
   using (var bytes = new MemoryStream(status.ByteLength)) {
    // The stream's current length doubles as the next read offset, so each accepted block advances
    // the request.
    while (bytes.Length < status.ByteLength) {
     token.ThrowIfCancellationRequested();
     // Checked cast; the length bound above keeps it within int range.
     int offset = checked((int)bytes.Length);
     var block = await ReadRecognitionCaptureArtifactAsync(client, documentId, new ReadRecognitionCaptureArtifactRequestDto { ArtifactId = artifactId, Offset = offset }, token).ConfigureAwait(false);
     // Decoding precedes the checks, so malformed base64 throws FormatException rather than
     // InvalidDataException.
     byte[] raw = Convert.FromBase64String(block.Base64);
     // Each block must echo artifact id, offset and whole-artifact digest, hold 1..ChunkBytes
     // bytes, stay within the length, and flag EndOfArtifact exactly when it reaches the end: with
     // length 10, a 4-byte block at offset 6 must carry true.
     if (block.ArtifactId != artifactId || block.Offset != offset || block.Sha256 != status.Sha256 || raw.Length == 0 || raw.Length > RecognitionCaptureArtifactLimits.ChunkBytes || offset + raw.Length > status.ByteLength || block.EndOfArtifact != (offset + raw.Length == status.ByteLength)) throw new InvalidDataException("Capture chunk differs.");
     bytes.Write(raw, 0, raw.Length);
    }
    byte[] full = bytes.ToArray();
    // Per-block checks only compare echoed fields, so this hash over the assembled bytes is what
    // proves the content.
    if (Hash(full) != status.Sha256) throw new InvalidDataException("Capture digest differs.");
    var capture = CadRecognitionCaptureSerialization.Read(full);
    // Identity and usability are compared again after parsing, tying the decoded capture to the
    // status it was fetched under.
    if (capture.CaptureId != status.CaptureId || capture.RegionId != status.RegionId || status.Usable != CadRecognitionCaptureValidation.IsUsable(capture)) throw new InvalidDataException("Capture metadata differs.");
    return capture;
   }
  }
  /// <summary>
  /// Produces 64 lowercase hex characters; all comparisons with server digests are ordinal, so the
  /// server must send lowercase too.
  /// </summary>
  private static string Hash(byte[] bytes) {
   using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant();
  }
  /// <summary>
  /// Uses a global catalog scope instead of a document scope and calls ExecuteAsync directly, so
  /// the client and request null checks in Execute do not apply.
  /// </summary>
  public static async Task<ListRecognitionDocumentsResultDto> ListRecognitionDocumentsAsync(this LocalClient client, ListRecognitionDocumentsRequestDto request, CancellationToken token) {
   var scope = LocalRequestScopeDto.Global("recognition_catalog");
   return (await client.ExecuteAsync<ListRecognitionDocumentsRequestDto, ListRecognitionDocumentsResultDto>(new LocalExecutionRequest<ListRecognitionDocumentsRequestDto> { Command = "list_recognition_documents", OperationId = OperationId(), Scope = scope, ExpectedRevision = 0, Payload = request }, null, token).ConfigureAwait(false)).Value;
  }
  /// <summary>
  /// Lists the capture artifacts of one document with an empty payload.
  /// </summary>
  public static async Task<ListRecognitionCaptureArtifactsResultDto> ListRecognitionCaptureArtifactsAsync(this LocalClient client, string documentId, CancellationToken token) {
   return (await Execute<EmptyLocalRequestDto, ListRecognitionCaptureArtifactsResultDto>(client, "list_recognition_capture_artifacts", documentId, 0, OperationId(), new EmptyLocalRequestDto(), token).ConfigureAwait(false)).Value;
  }
  /// <summary>
  /// Creation sends expected revision 0 and a generated operation id, with the drawing identity as
  /// its only payload field.
  /// </summary>
  public static async Task<RecognitionMutationResultDto> CreateRecognitionDocumentAsync(this LocalClient client, string documentId, string drawingIdentity, CancellationToken cancellationToken) { return (await Execute<CreateRecognitionDocumentRequestDto, RecognitionMutationResultDto>(client, "create_recognition_document", documentId, 0, OperationId(), new CreateRecognitionDocumentRequestDto { DrawingIdentity = drawingIdentity }, cancellationToken).ConfigureAwait(false)).Value; }
  public static async Task<RecognitionDocumentDto> GetRecognitionDocumentAsync(this LocalClient client, string documentId, CancellationToken cancellationToken) { return (await Execute<EmptyLocalRequestDto, RecognitionDocumentDto>(client, "get_recognition_document", documentId, 0, OperationId(), new EmptyLocalRequestDto(), cancellationToken).ConfigureAwait(false)).Value; }
  /// <summary>
  /// Mutations such as this take the caller's expected document revision and operation id
  /// unchanged.
  /// </summary>
  public static async Task<RecognitionMutationResultDto> PutRecognitionReviewAsync(this LocalClient client, string documentId, long expectedDocumentRevision, string operationId, PutRecognitionReviewRequestDto request, CancellationToken cancellationToken) { return (await Execute<PutRecognitionReviewRequestDto, RecognitionMutationResultDto>(client, "put_recognition_review", documentId, expectedDocumentRevision, operationId, request, cancellationToken).ConfigureAwait(false)).Value; }
  /// <summary>
  /// Region and mapping ids form the lookup payload; revision is 0 as for every read.
  /// </summary>
  public static async Task<GetRecognitionReviewResultDto> GetRecognitionReviewAsync(this LocalClient client, string documentId, string regionId, string mappingId, CancellationToken cancellationToken) { return (await Execute<GetRecognitionReviewRequestDto, GetRecognitionReviewResultDto>(client, "get_recognition_review", documentId, 0, OperationId(), new GetRecognitionReviewRequestDto { RegionId = regionId, MappingId = mappingId }, cancellationToken).ConfigureAwait(false)).Value; }
  /// <summary>
  /// Same shape as the put: caller-supplied revision and operation id pass straight through.
  /// </summary>
  public static async Task<RecognitionMutationResultDto> UpdateRecognitionReviewAsync(this LocalClient client, string documentId, long expectedDocumentRevision, string operationId, UpdateRecognitionReviewRequestDto request, CancellationToken cancellationToken) { return (await Execute<UpdateRecognitionReviewRequestDto, RecognitionMutationResultDto>(client, "update_recognition_review", documentId, expectedDocumentRevision, operationId, request, cancellationToken).ConfigureAwait(false)).Value; }
  /// <summary>
  /// The caller chooses scope and expected revision; a null reason is sent as empty, and only the
  /// result's CancellationRequested flag is returned.
  /// </summary>
  public static async Task<bool> CancelScopedOperationAsync(this Pelrenor.Client.Local.LocalClient client, string operationId, Pelrenor.Contracts.Local.LocalRequestScopeDto scope, long expectedRevision, string reason, System.Threading.CancellationToken cancellationToken) { return (await client.ExecuteAsync<Pelrenor.Contracts.Local.CancelOperationRequestDto, Pelrenor.Contracts.Local.CancelOperationResultDto>(new Pelrenor.Client.Local.LocalExecutionRequest<Pelrenor.Contracts.Local.CancelOperationRequestDto> { Command = "cancel_operation", OperationId = operationId, Scope = scope, ExpectedRevision = expectedRevision, Payload = new Pelrenor.Contracts.Local.CancelOperationRequestDto { Reason = reason ?? string.Empty } }, null, cancellationToken).ConfigureAwait(false)).Value.CancellationRequested; }
  /// <summary>
  /// Gives "operation_" followed by 32 hex digits from a new GUID, so ids differ on every call.
  /// </summary>
  static string OperationId() { return "operation_" + Guid.NewGuid().ToString("N"); }
  /// <summary>
  /// Shared path for document-scoped commands: rejects a null client or payload with
  /// ArgumentNullException before building the request with the recognition scope for documentId.
  /// </summary>
  static Task<LocalExecutionResult<TResult>> Execute<TPayload, TResult>(LocalClient client, string command, string documentId, long expectedRevision, string operationId, TPayload payload, CancellationToken token) where TPayload : class where TResult : class { if (client == null) throw new ArgumentNullException("client"); if (payload == null) throw new ArgumentNullException("payload"); return client.ExecuteAsync<TPayload, TResult>(new LocalExecutionRequest<TPayload> { Command = command, OperationId = operationId, Scope = LocalRequestScopeDto.Recognition(documentId), ExpectedRevision = expectedRevision, Payload = payload }, null, token); }
  /// <summary>
  /// Returns the run produced by the correction request, under the caller's revision and operation
  /// id.
  /// </summary>
  public static async Task<RecognitionRunDto> CorrectRecognitionTextAsync(this LocalClient client, string documentId, long expectedRevision, string operationId, CorrectRecognitionTextRequestDto request, CancellationToken token) { return (await Execute<CorrectRecognitionTextRequestDto, RecognitionRunDto>(client, "correct_recognition_text", documentId, expectedRevision, operationId, request, token).ConfigureAwait(false)).Value; }
  /// <summary>
  /// Looks up a correction by run id with revision 0.
  /// </summary>
  public static async Task<RecognitionTextCorrectionResultDto> GetRecognitionTextCorrectionAsync(this LocalClient client, string documentId, string runId, CancellationToken token) { return (await Execute<GetRecognitionTextCorrectionRequestDto, RecognitionTextCorrectionResultDto>(client, "get_recognition_text_correction", documentId, 0, OperationId(), new GetRecognitionTextCorrectionRequestDto { RunId = runId }, token).ConfigureAwait(false)).Value; }
  /// <summary>
  /// Applying a correction is a mutation, so it carries the caller's expected revision and
  /// operation id.
  /// </summary>
  public static async Task<RecognitionMutationResultDto> ApplyRecognitionTextCorrectionAsync(this LocalClient client, string documentId, long expectedRevision, string operationId, ApplyRecognitionTextCorrectionRequestDto request, CancellationToken token) { return (await Execute<ApplyRecognitionTextCorrectionRequestDto, RecognitionMutationResultDto>(client, "apply_recognition_text_correction", documentId, expectedRevision, operationId, request, token).ConfigureAwait(false)).Value; }
  /// <summary>
  /// Unlike CancelScopedOperationAsync, this always uses the document's recognition scope, revision
  /// 0 and a fixed reason; the caller's id is sent as the request's operation id.
  /// </summary>
  public static async Task<bool> CancelRecognitionAsync(this LocalClient client, string documentId, string operationId, CancellationToken token) { return (await Execute<CancelOperationRequestDto, CancelOperationResultDto>(client, "cancel_operation", documentId, 0, operationId, new CancelOperationRequestDto { Reason = "recognition_user_cancel" }, token).ConfigureAwait(false)).Value.CancellationRequested; }
  /// <summary>
  /// Starts a recognition run under the caller's revision and operation id.
  /// </summary>
  public static async Task<RecognitionRunDto> RunRecognitionAsync(this LocalClient client, string documentId, long expectedRevision, string operationId, RunRecognitionRequestDto request, CancellationToken token) { return (await Execute<RunRecognitionRequestDto, RecognitionRunDto>(client, "run_recognition", documentId, expectedRevision, operationId, request, token).ConfigureAwait(false)).Value; }
  /// <summary>
  /// Fetches one run by the caller's request payload with revision 0.
  /// </summary>
  public static async Task<RecognitionRunDto> GetRecognitionRunAsync(this LocalClient client, string documentId, GetRecognitionRunRequestDto request, CancellationToken token) { return (await Execute<GetRecognitionRunRequestDto, RecognitionRunDto>(client, "get_recognition_run", documentId, 0, OperationId(), request, token).ConfigureAwait(false)).Value; }
  /// <summary>
  /// Lists the document's runs with an empty payload.
  /// </summary>
  public static async Task<ListRecognitionRunsResultDto> ListRecognitionRunsAsync(this LocalClient client, string documentId, CancellationToken token) { return (await Execute<EmptyLocalRequestDto, ListRecognitionRunsResultDto>(client, "list_recognition_runs", documentId, 0, OperationId(), new EmptyLocalRequestDto(), token).ConfigureAwait(false)).Value; }
  /// <summary>
  /// Downloads one named artifact of a run in blocks and returns the bytes once its digest matches
  /// the run's listing.
  /// </summary>
  public static async Task<byte[]> DownloadRecognitionRunArtifactAsync(this LocalClient client, string documentId, RecognitionRunDto run, string name, CancellationToken token) {
   // SingleOrDefault throws InvalidOperationException if two artifacts share the name; a missing
   // one becomes InvalidDataException.
   var expected = run.Artifacts.SingleOrDefault(x => x.Name == name) ?? throw new InvalidDataException("Run artifact is missing.");
   // Length must be 1..25165824 bytes (24 MiB), and a run still "running" is refused.
   if (expected.ByteLength <= 0 || expected.ByteLength > 25165824 || run.Status == "running") throw new InvalidDataException("Run artifact is not published.");
   // Each block must echo offset, name, digest, length and media type, and hold 1..65536 bytes not
   // past the end; e.g. 100000 bytes arrive as 65536 then 34464. The final SHA-256 over all bytes
   // must equal the listed digest.
   using (var buffer = new System.IO.MemoryStream()) { while (buffer.Length < expected.ByteLength) { var block = (await Execute<ReadRecognitionRunArtifactRequestDto, ReadRecognitionRunArtifactResultDto>(client, "read_recognition_run_artifact", documentId, 0, OperationId(), new ReadRecognitionRunArtifactRequestDto { RunId = run.RunId, Name = name, Offset = buffer.Length }, token).ConfigureAwait(false)).Value; if (block.Offset != buffer.Length || block.Artifact.Name != name || block.Artifact.Sha256 != expected.Sha256 || block.Artifact.ByteLength != expected.ByteLength || block.Artifact.MediaType != expected.MediaType) throw new InvalidDataException("Run artifact block identity differs."); var data = Convert.FromBase64String(block.Base64); if (data.Length == 0 || data.Length > 65536 || data.Length > expected.ByteLength - buffer.Length) throw new InvalidDataException("Run artifact block size differs."); buffer.Write(data, 0, data.Length); } var bytes = buffer.ToArray(); string hash; using (var sha = System.Security.Cryptography.SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant(); if (hash != expected.Sha256) throw new InvalidDataException("Run artifact SHA256 differs."); return bytes; }
  }
  /// <summary>
  /// Lists source generations for the document under a read-only request.
  /// </summary>
  public static async Task<ListRecognizedSourceGenerationsResultDto> ListRecognizedSourceGenerationsAsync(this LocalClient client, string documentId, CancellationToken token) {
   // The operation id here uses its own "source_gen_list_" prefix rather than OperationId().
   return (await Execute<EmptyLocalRequestDto, ListRecognizedSourceGenerationsResultDto>(client, "list_recognized_source_generations", documentId, 0, "source_gen_list_" + Guid.NewGuid().ToString("N"), new EmptyLocalRequestDto(), token).ConfigureAwait(false)).Value;
  }
  /// <summary>
  /// Preparing a generation mutates, so the caller's revision and operation id are passed as given.
  /// </summary>
  public static async Task<GetRecognizedSourceGenerationResultDto> PrepareRecognizedSourceGenerationAsync(this LocalClient client, string documentId, long revision, string operationId, PrepareRecognizedSourceGenerationRequestDto input, CancellationToken token) {
   return (await Execute<PrepareRecognizedSourceGenerationRequestDto, GetRecognizedSourceGenerationResultDto>(client, "prepare_recognized_source_generation", documentId, revision, operationId, input, token).ConfigureAwait(false)).Value;
  }
  /// <summary>
  /// Recording a receipt returns the updated generation, under the caller's revision and operation
  /// id.
  /// </summary>
  public static async Task<GetRecognizedSourceGenerationResultDto> RecordRecognizedSourceReceiptAsync(this LocalClient client, string documentId, long revision, string operationId, RecordRecognizedSourceReceiptRequestDto input, CancellationToken token) {
   return (await Execute<RecordRecognizedSourceReceiptRequestDto, GetRecognizedSourceGenerationResultDto>(client, "record_recognized_source_receipt", documentId, revision, operationId, input, token).ConfigureAwait(false)).Value;
  }
  /// <summary>
  /// Read-only: revision 0 with a "source_gen_get_" prefixed operation id.
  /// </summary>
  public static async Task<GetRecognizedSourceGenerationResultDto> GetRecognizedSourceGenerationAsync(this LocalClient client, string documentId, GetRecognizedSourceGenerationRequestDto input, CancellationToken token) {
   return (await Execute<GetRecognizedSourceGenerationRequestDto, GetRecognizedSourceGenerationResultDto>(client, "get_recognized_source_generation", documentId, 0, "source_gen_get_" + Guid.NewGuid().ToString("N"), input, token).ConfigureAwait(false)).Value;
  }
  /// <summary>
  /// Sends revision 0 but keeps the caller's operation id, unlike the other read-style calls.
  /// </summary>
  public static async Task<GetRecognizedSourceGenerationResultDto> AuditRecognizedSourceTargetsAsync(this LocalClient client, string documentId, string operationId, AuditRecognizedSourceTargetsRequestDto input, CancellationToken token) {
   return (await Execute<AuditRecognizedSourceTargetsRequestDto, GetRecognizedSourceGenerationResultDto>(client, "audit_recognized_source_targets", documentId, 0, operationId, input, token).ConfigureAwait(false)).Value;
  }
  /// <summary>
  /// Building a plan takes the caller's expected revision and operation id.
  /// </summary>
  public static async Task<RecognizedSourcePlanDto> BuildRecognizedSourcePlanAsync(this LocalClient client, string documentId, long expectedRevision, string operationId, BuildRecognizedSourcePlanRequestDto request, CancellationToken token) { return (await Execute<BuildRecognizedSourcePlanRequestDto, RecognizedSourcePlanDto>(client, "build_recognized_source_plan", documentId, expectedRevision, operationId, request, token).ConfigureAwait(false)).Value; }
  /// <summary>
  /// The operation id here is a bare 32-digit GUID with no prefix, as in the plan listing.
  /// </summary>
  public static async Task<RecognizedSourcePlanDto> GetRecognizedSourcePlanAsync(this LocalClient client, string documentId, GetRecognizedSourcePlanRequestDto request, CancellationToken token) { return (await Execute<GetRecognizedSourcePlanRequestDto, RecognizedSourcePlanDto>(client, "get_recognized_source_plan", documentId, 0, Guid.NewGuid().ToString("N"), request, token).ConfigureAwait(false)).Value; }
  /// <summary>
  /// Lists plans with an empty payload, revision 0 and a bare GUID operation id.
  /// </summary>
  public static async Task<ListRecognizedSourcePlansResultDto> ListRecognizedSourcePlansAsync(this LocalClient client, string documentId, CancellationToken token) { return (await Execute<EmptyLocalRequestDto, ListRecognizedSourcePlansResultDto>(client, "list_recognized_source_plans", documentId, 0, Guid.NewGuid().ToString("N"), new EmptyLocalRequestDto(), token).ConfigureAwait(false)).Value; }
  /// <summary>
  /// Submitting a preview takes the caller's revision and operation id.
  /// </summary>
  public static async Task<RecognizedSourcePreviewDto> SubmitRecognizedSourcePreviewAsync(this LocalClient client, string documentId, long expectedRevision, string operationId, SubmitRecognizedSourcePreviewRequestDto input, CancellationToken token) { return (await Execute<SubmitRecognizedSourcePreviewRequestDto, RecognizedSourcePreviewDto>(client, "submit_recognized_source_preview", documentId, expectedRevision, operationId, input, token).ConfigureAwait(false)).Value; }
  /// <summary>
  /// Adopting a preview is likewise a revision-checked mutation.
  /// </summary>
  public static async Task<RecognizedSourcePreviewDto> AdoptRecognizedSourcePreviewAsync(this LocalClient client, string documentId, long expectedRevision, string operationId, AdoptRecognizedSourcePreviewRequestDto input, CancellationToken token) { return (await Execute<AdoptRecognizedSourcePreviewRequestDto, RecognizedSourcePreviewDto>(client, "adopt_recognized_source_preview", documentId, expectedRevision, operationId, input, token).ConfigureAwait(false)).Value; }
  /// <summary>
  /// Read-only: revision 0 with a "preview_get_" prefixed operation id.
  /// </summary>
  public static async Task<RecognizedSourcePreviewDto> GetRecognizedSourcePreviewAsync(this LocalClient client, string documentId, GetRecognizedSourcePreviewRequestDto input, CancellationToken token) { return (await Execute<GetRecognizedSourcePreviewRequestDto, RecognizedSourcePreviewDto>(client, "get_recognized_source_preview", documentId, 0, "preview_get_" + Guid.NewGuid().ToString("N"), input, token).ConfigureAwait(false)).Value; }
 }
}
