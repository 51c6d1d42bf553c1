/*
 * Stages chunked uploads of recognition capture bodies in memory, promotes finished ones into a
 * persistent artifact store, and serves status lookups and ranged reads of stored artifacts.
 * DispatchAsync takes a single semaphore, purges expired uploads, decodes the payload strictly for
 * the named command and routes it to Begin, Append, Complete, Abort, Get or ReadArtifact, turning
 * failures into error envelopes. Begin checks a manifest against the review document and opens an
 * Upload keyed by a generated artifact ID. Append writes contiguous base64 chunks, and Complete
 * checks the length, the SHA-256 and the parsed capture identity before writing to the store and
 * dropping the upload. A repeated request is answered from the store or from the pending upload
 * when owner, revision and manifest match, and becomes a conflict otherwise.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Pelrenor.Application;
using Pelrenor.Contracts.Local;

namespace Pelrenor.LocalHost;

/// <summary>
/// Pending uploads live only in this instance's dictionary, guarded by _gate, so they last until
/// they complete, are aborted or expire, or the process ends.
/// </summary>
internal sealed class RecognitionCaptureArtifactService
{
    /// <summary>
    /// Copies the shared LocalJson options and also rejects JSON properties the target DTO does not
    /// declare, which surfaces as a JsonException and so as capture_invalid.
    /// </summary>
    private static readonly JsonSerializerOptions StrictJson = new(LocalJson.Options)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    private readonly IRecognitionReviewStore _reviews;
    private readonly IRecognitionCaptureArtifactStore _artifacts;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Single-entry semaphore that serialises every command, because _uploads and each upload's
    /// MemoryStream are read and written without any other locking.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keyed by the generated artifact ID with ordinal comparison; entries leave only through
    /// Remove, which Complete, Abort and PurgeExpired call.
    /// </summary>
    private readonly Dictionary<string, Upload> _uploads = new(StringComparer.Ordinal);

    public RecognitionCaptureArtifactService(IRecognitionReviewStore reviews, IRecognitionCaptureArtifactStore artifacts, TimeProvider? clock = null)
    {
        _reviews = reviews;
        _artifacts = artifacts;
        // The clock sets upload expiry, the purge cutoff and the stored artifact's timestamp, and
        // defaults to the system clock.
        _clock = clock ?? TimeProvider.System;
    }

    public async Task<LocalResponseEnvelope> DispatchAsync(LocalRequestEnvelope request, CancellationToken token)
    {
        // Failures are mapped in order: cancellation of this token gives Canceled; CaptureFailure
        // keeps its code and optional revision; JSON, argument and format errors become
        // capture_invalid; anything else, such as InvalidDataException from a stored body that no
        // longer verifies, becomes store.failed.
        try
        {
            // The wait sits inside the outer try, so cancellation while waiting still yields a
            // Canceled envelope, and outside the inner try, so Release runs only after a
            // successful wait.
            await _gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // Expiry is applied lazily at the start of each command, so an upload past
                // ExpiresAt is already gone when its next Append or Complete arrives and gets
                // upload_missing.
                PurgeExpired(); token.ThrowIfCancellationRequested();
                // Each arm decodes its own payload type, so an unknown command is rejected before
                // any payload is read.
                return request.Command switch
                {
                    "begin_recognition_capture_upload" => await Begin(request, Read<BeginRecognitionCaptureUploadRequestDto>(request), token).ConfigureAwait(false),
                    "append_recognition_capture_upload" => Append(request, Read<AppendRecognitionCaptureUploadRequestDto>(request), token),
                    "complete_recognition_capture_upload" => await Complete(request, Read<RecognitionCaptureArtifactReferenceDto>(request).ArtifactId, token).ConfigureAwait(false),
                    "abort_recognition_capture_upload" => await Abort(request, Read<RecognitionCaptureArtifactReferenceDto>(request).ArtifactId, token).ConfigureAwait(false),
                    "get_recognition_capture_artifact" => await Get(request, Read<RecognitionCaptureArtifactReferenceDto>(request).ArtifactId, token).ConfigureAwait(false),
                    "read_recognition_capture_artifact" => await ReadArtifact(request, Read<ReadRecognitionCaptureArtifactRequestDto>(request), token).ConfigureAwait(false),
                    _ => throw new ArgumentException("Unsupported capture command.")
                };
            }
            finally { _gate.Release(); }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return LocalEnvelopeFactory.Canceled(request); }
        catch (CaptureFailure ex) { return LocalEnvelopeFactory.Error(request, ex.Code, ex.Message, false, ex.Revision); }
        catch (Exception ex) when (ex is JsonException or ArgumentException or FormatException)
        { return LocalEnvelopeFactory.Error(request, "recognition.capture_invalid", "采集工件参数、分块或摘要无效；没有登记完成结果。", false); }
        catch { return LocalEnvelopeFactory.Error(request, "store.failed", "采集工件无法读取或保存，请查看 Host 诊断。", false); }
    }

    private async Task<LocalResponseEnvelope> Begin(LocalRequestEnvelope request, BeginRecognitionCaptureUploadRequestDto payload, CancellationToken token)
    {
        var manifest = new RecognitionCaptureManifest(payload.CaptureId, payload.RegionId, payload.DrawingIdentity, payload.ByteLength, payload.Sha256);
        ValidateManifest(manifest);
        // An artifact already stored under this operation ID is returned only if the repeat
        // matches the original on document, client, expected revision and manifest.
        var replayed = await _artifacts.FindCaptureArtifactOperationAsync(request.OperationId, token).ConfigureAwait(false);
        if (replayed is not null)
        {
            if (replayed.DocumentId != request.Scope.Id || replayed.ClientInstanceId != request.ClientInstanceId || replayed.ExpectedDocumentRevision != request.ExpectedRevision || replayed.Manifest != manifest)
                Conflict();
            var completed = await Stored(request.Scope.Id, replayed.ArtifactId, token).ConfigureAwait(false);
            return LocalEnvelopeFactory.Result(request, Status(completed));
        }
        // A pending upload with the same operation ID is returned as is, so a retried Begin does
        // not open a second upload.
        var existing = _uploads.Values.FirstOrDefault(x => x.OperationId == request.OperationId);
        if (existing is not null)
        {
            if (!Owns(request, existing) || existing.Manifest != manifest) Conflict();
            return LocalEnvelopeFactory.Result(request, Status(existing));
        }
        // The review document is consulted only for new uploads: it must exist, describe the same
        // drawing and sit at exactly the expected revision; Stale reports the current revision so
        // the client can refresh.
        var document = await _reviews.GetDocumentAsync(request.Scope.Id, token).ConfigureAwait(false);
        if (document is null) MissingDocument();
        if (document.DrawingIdentity != manifest.DrawingIdentity) Conflict();
        if (document.Revision != request.ExpectedRevision) Stale(document.Revision);
        // Both caps count pending uploads only; stored artifacts are limited by the store, which
        // Complete reports as CapacityExceeded.
        if (_uploads.Count >= RecognitionCaptureArtifactLimits.MaxUploads || _uploads.Values.Count(x => x.DocumentId == request.Scope.Id) >= RecognitionCaptureArtifactLimits.MaxUploadsPerDocument)
            throw new CaptureFailure("recognition.artifact_capacity", "临时采集上传已达到上限，请完成、取消或等待现有上传过期。");
        // The ID is the fixed prefix plus 32 lowercase hex characters from the GUID's N format,
        // the exact shape ArtifactId accepts; expiry is fixed here and Append does not extend it.
        var upload = new Upload("capture_artifact_" + Guid.NewGuid().ToString("N"), request.Scope.Id, request.OperationId, request.ClientInstanceId, request.ExpectedRevision, manifest, _clock.GetUtcNow().AddSeconds(RecognitionCaptureArtifactLimits.UploadLifetimeSeconds));
        _uploads.Add(upload.Id, upload);
        return LocalEnvelopeFactory.Result(request, Status(upload));
    }

    private LocalResponseEnvelope Append(LocalRequestEnvelope request, AppendRecognitionCaptureUploadRequestDto payload, CancellationToken token)
    {
        var upload = Pending(request, payload.ArtifactId);
        // The text length is bounded before decoding, so an oversized chunk is refused without
        // decoding it.
        const int maxBase64Chars = 87_384;
        if (payload.Base64 is null || payload.Base64.Length <= 0 || payload.Base64.Length > maxBase64Chars) throw new ArgumentException("Chunk length is invalid.");
        var chunk = Convert.FromBase64String(payload.Base64);
        // Re-encoding must reproduce the input exactly, which rejects non-canonical base64; the
        // offset must leave room for the whole chunk, e.g. ByteLength 100 with a 40-byte chunk
        // allows offsets 0 to 60.
        if (chunk.Length <= 0 || chunk.Length > RecognitionCaptureArtifactLimits.ChunkBytes || Convert.ToBase64String(chunk) != payload.Base64 ||
            payload.Offset < 0 || payload.Offset > upload.Manifest.ByteLength - chunk.Length)
            throw new ArgumentException("Chunk range is invalid.");
        token.ThrowIfCancellationRequested();
        // A chunk inside the received prefix must match it byte for byte, so retries are harmless:
        // with 50 bytes received, offset 20 length 30 compares bytes 20 to 49, while offset 20
        // length 40 crosses the end and conflicts.
        if (payload.Offset < upload.Bytes.Length)
        {
            if (payload.Offset + chunk.Length > upload.Bytes.Length || !upload.Bytes.GetBuffer().AsSpan(payload.Offset, chunk.Length).SequenceEqual(chunk))
                Conflict();
        }
        else
        {
            // Past the prefix only a contiguous append is accepted; offset 60 with 50 bytes
            // received would leave a gap and conflicts.
            if (payload.Offset != upload.Bytes.Length) Conflict();
            upload.Bytes.Write(chunk);
        }
        return LocalEnvelopeFactory.Result(request, Status(upload));
    }

    private async Task<LocalResponseEnvelope> Complete(LocalRequestEnvelope request, string artifactId, CancellationToken token)
    {
        // A repeat is answered from the store first, so Complete still returns the complete status
        // after the upload itself has been removed.
        ArtifactId(artifactId);
        var existing = await _artifacts.GetCaptureArtifactAsync(request.Scope.Id, artifactId, token).ConfigureAwait(false);
        if (existing is not null)
        {
            if (existing.ClientInstanceId != request.ClientInstanceId || existing.ExpectedDocumentRevision != request.ExpectedRevision)
                Conflict();
            return LocalEnvelopeFactory.Result(request, Status(existing));
        }
        var upload = Pending(request, artifactId);
        // Because Append only writes contiguously, reaching the declared length means every byte
        // position has been received.
        if (upload.Bytes.Length != upload.Manifest.ByteLength) throw new ArgumentException("Capture is incomplete.");
        var bytes = upload.Bytes.ToArray();
        // A digest or identity mismatch is reported as capture_invalid and leaves the upload
        // pending with its bytes.
        ValidateBody(upload.Manifest, bytes);
        token.ThrowIfCancellationRequested();
        var artifact = new StoredRecognitionCaptureArtifact(upload.Id, upload.DocumentId, upload.OperationId, upload.ClientInstanceId,
            upload.ExpectedRevision, upload.Manifest, bytes, _clock.GetUtcNow());
        var result = await _artifacts.PutCaptureArtifactAsync(artifact, token).ConfigureAwait(false);
        // Written and AlreadyApplied both count as success, so a replayed put still completes;
        // RevisionConflict carries the store's current document revision into the error.
        switch (result.Status)
        {
            case RecognitionCaptureStoreStatus.RevisionConflict: Stale(result.CurrentDocumentRevision!.Value); break;
            case RecognitionCaptureStoreStatus.NotFound: MissingDocument(); break;
            case RecognitionCaptureStoreStatus.CapacityExceeded:
                throw new CaptureFailure("recognition.artifact_capacity", "本识别文档已达到16份采集工件上限，请建立新的识别文档。");
            case RecognitionCaptureStoreStatus.Written:
            case RecognitionCaptureStoreStatus.AlreadyApplied:
                break;
            default: Conflict(); break;
        }
        // The upload is removed only after the store reports Written or AlreadyApplied, so a failed put
        // leaves the received bytes in place.
        Remove(upload);
        // The response comes from the artifact just written, whose body Status parses again to
        // derive Usable and the counts.
        return LocalEnvelopeFactory.Result(request, Status(artifact));
    }

    private async Task<LocalResponseEnvelope> Abort(LocalRequestEnvelope request, string artifactId, CancellationToken token)
    {
        ArtifactId(artifactId);
        // Aborting an artifact that is already stored is not an error: its complete status is
        // returned and nothing is deleted.
        var complete = await _artifacts.GetCaptureArtifactAsync(request.Scope.Id, artifactId, token).ConfigureAwait(false);
        if (complete is not null) return LocalEnvelopeFactory.Result(request, Status(complete));
        var upload = Pending(request, artifactId);
        // The status is taken before Remove, because Remove disposes the stream whose Length the
        // snapshot reads.
        var aborted = Status(upload);
        aborted.Status = "aborted"; Remove(upload);
        return LocalEnvelopeFactory.Result(request, aborted);
    }

    private async Task<LocalResponseEnvelope> Get(LocalRequestEnvelope request, string artifactId, CancellationToken token)
    {
        ArtifactId(artifactId);
        // Pending uploads are matched on document and client but, unlike Pending, not on expected
        // revision; otherwise the store lookup fails with upload_missing when absent.
        if (_uploads.TryGetValue(artifactId, out var upload))
        {
            if (upload.DocumentId != request.Scope.Id || upload.ClientInstanceId != request.ClientInstanceId)
                Conflict();
            return LocalEnvelopeFactory.Result(request, Status(upload));
        }
        var artifact = await Stored(request.Scope.Id, artifactId, token).ConfigureAwait(false);
        return LocalEnvelopeFactory.Result(request, Status(artifact));
    }

    private async Task<LocalResponseEnvelope> ReadArtifact(LocalRequestEnvelope request, ReadRecognitionCaptureArtifactRequestDto payload, CancellationToken token)
    {
        ArtifactId(payload.ArtifactId);
        if (payload.ByteCount <= 0 || payload.ByteCount > RecognitionCaptureArtifactLimits.ChunkBytes || payload.Offset < 0)
            throw new ArgumentException("Read range is invalid.");
        var artifact = await Stored(request.Scope.Id, payload.ArtifactId, token).ConfigureAwait(false);
        // An offset equal to the length yields an empty chunk with EndOfArtifact true; e.g. 100
        // bytes, offset 80 and ByteCount 50 give count 20 and end of artifact.
        if (payload.Offset > artifact.Bytes.Length) throw new ArgumentException("Read offset is invalid.");
        var count = Math.Min(payload.ByteCount, artifact.Bytes.Length - payload.Offset);
        return LocalEnvelopeFactory.Result(request, new ReadRecognitionCaptureArtifactResultDto
        {
            ArtifactId = artifact.ArtifactId, Offset = payload.Offset,
            Base64 = Convert.ToBase64String(artifact.Bytes, payload.Offset, count),
            EndOfArtifact = payload.Offset + count == artifact.Bytes.Length,
            Sha256 = artifact.Manifest.Sha256
        });
    }

    /// <summary>
    /// Every stored artifact handed out is re-hashed and re-parsed first, so corrupted persisted
    /// data turns into store.failed rather than a result.
    /// </summary>
    private async Task<StoredRecognitionCaptureArtifact> Stored(string documentId, string artifactId, CancellationToken token)
    {
        var artifact = await _artifacts.GetCaptureArtifactAsync(documentId, artifactId, token).ConfigureAwait(false);
        if (artifact is null)
            throw new CaptureFailure("recognition.upload_missing", "采集工件不存在、未完成或上传已过期；没有完成结果。");
        VerifiedStoredBody(artifact);
        return artifact;
    }

    private Upload Pending(LocalRequestEnvelope request, string artifactId)
    {
        ArtifactId(artifactId);
        if (!_uploads.TryGetValue(artifactId, out var upload))
            throw new CaptureFailure("recognition.upload_missing", "临时上传不存在、已取消、过期或 Host 已重启，请重新开始上传。");
        if (!Owns(request, upload)) Conflict();
        return upload;
    }

    /// <summary>
    /// Binds an upload to the document, client instance and expected revision seen at Begin, so a
    /// client at another revision cannot continue or complete it.
    /// </summary>
    private static bool Owns(LocalRequestEnvelope request, Upload upload) => upload.DocumentId == request.Scope.Id &&
        upload.ClientInstanceId == request.ClientInstanceId && upload.ExpectedRevision == request.ExpectedRevision;

    private static CadRecognitionCaptureDto ValidateBody(RecognitionCaptureManifest manifest, byte[] bytes)
    {
        // Manifest digests are lowercase only (see Sha), so the computed hex is lowercased before
        // the comparison.
        if (bytes.Length != manifest.ByteLength || Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() != manifest.Sha256)
            throw new ArgumentException("Capture digest differs.");
        var capture = CadRecognitionCaptureSerialization.Read(bytes);
        if (capture.CaptureId != manifest.CaptureId || capture.RegionId != manifest.RegionId ||
            capture.DrawingIdentity != manifest.DrawingIdentity)
            throw new ArgumentException("Capture identity differs.");
        return capture;
    }

    /// <summary>
    /// ReceivedBytes equals ByteLength because a stored artifact is complete; Usable and the member
    /// and diagnostic counts come from parsing the body on each call.
    /// </summary>
    private static RecognitionCaptureArtifactStatusDto Status(StoredRecognitionCaptureArtifact value)
    {
        var capture = VerifiedStoredBody(value);
        return new()
        {
            ArtifactId = value.ArtifactId, Status = "complete", CaptureId = value.Manifest.CaptureId,
            RegionId = value.Manifest.RegionId, ByteLength = value.Manifest.ByteLength,
            ReceivedBytes = value.Manifest.ByteLength, Sha256 = value.Manifest.Sha256,
            CaptureDocumentRevision = value.ExpectedDocumentRevision,
            Usable = CadRecognitionCaptureValidation.IsUsable(capture),
            MemberCount = capture.Members.Count,
            DiagnosticCount = capture.Diagnostics.Count
        };
    }

    /// <summary>
    /// Turns validation failures of persisted bytes into InvalidDataException so DispatchAsync
    /// reports a storage problem, not invalid client input.
    /// </summary>
    private static CadRecognitionCaptureDto VerifiedStoredBody(StoredRecognitionCaptureArtifact value)
    {
        try { return ValidateBody(value.Manifest, value.Bytes); }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        { throw new InvalidDataException("Stored capture is invalid.", ex); }
    }

    /// <summary>
    /// Progress comes from the stream length; ExpiresAt is set here but not on the complete status.
    /// </summary>
    private static RecognitionCaptureArtifactStatusDto Status(Upload value) => new()
    {
        ArtifactId = value.Id, Status = "uploading", CaptureId = value.Manifest.CaptureId,
        RegionId = value.Manifest.RegionId, ByteLength = value.Manifest.ByteLength,
        ReceivedBytes = checked((int)value.Bytes.Length), Sha256 = value.Manifest.Sha256,
        CaptureDocumentRevision = value.ExpectedRevision, ExpiresAt = value.ExpiresAt
    };

    private void PurgeExpired()
    {
        // The expired set is copied with ToArray because removing entries while enumerating the
        // dictionary's values would break the enumeration; ExpiresAt equal to now counts as
        // expired.
        foreach (var item in _uploads.Values.Where(x => x.ExpiresAt <= _clock.GetUtcNow()).ToArray())
            Remove(item);
    }
    /// <summary>
    /// Removal and disposal go together, so a removed upload's stream must not be read afterwards.
    /// </summary>
    private void Remove(Upload upload)
    { _uploads.Remove(upload.Id); upload.Bytes.Dispose(); }

    private sealed class Upload
    {
        public Upload(string id, string documentId, string operationId, string clientInstanceId, long expectedRevision,
            RecognitionCaptureManifest manifest, DateTimeOffset expiresAt)
        {
            Id = id; DocumentId = documentId; OperationId = operationId; ClientInstanceId = clientInstanceId;
            ExpectedRevision = expectedRevision; Manifest = manifest; ExpiresAt = expiresAt;
            // Creating the stream with the declared length as capacity lets appends up to
            // ByteLength fit without growing, and permits the GetBuffer call Append uses to
            // compare replayed chunks.
            Bytes = new(manifest.ByteLength);
        }
        public string Id { get; } public string DocumentId { get; } public string OperationId { get; }
        public string ClientInstanceId { get; } public long ExpectedRevision { get; }
        public RecognitionCaptureManifest Manifest { get; } public DateTimeOffset ExpiresAt { get; }
        public MemoryStream Bytes { get; }
    }

    private static void ValidateManifest(RecognitionCaptureManifest value)
    {
        // Drawing identity and digest must be 64 lowercase hex characters, and the body must be
        // between 1 byte and 8 MiB (8,388,608 bytes).
        Id(value.CaptureId); Id(value.RegionId); Sha(value.DrawingIdentity); Sha(value.Sha256);
        if (value.ByteLength is <= 0 or > 8 * 1024 * 1024) throw new ArgumentException("Capture length is invalid.");
    }
    private static void Id(string? value)
    {
        // IDs must be non-blank, at most 128 characters, free of leading or trailing whitespace
        // and free of control characters.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128 || value != value.Trim() || value.Any(char.IsControl))
            throw new ArgumentException("ID is invalid.");
    }
    private static void Sha(string? value)
    {
        if (value is null || value.Length != 64 || value.Any(c => !(c is >= '0' and <= '9' or >= 'a' and <= 'f')))
            throw new ArgumentException("SHA256 is invalid.");
    }
    private static void ArtifactId(string? value)
    {
        // Accepts exactly the shape Begin generates: the 17-character prefix followed by 32
        // lowercase hex characters, 49 characters in all.
        if (value is null || !value.StartsWith("capture_artifact_", StringComparison.Ordinal) ||
            value.Length != "capture_artifact_".Length + 32 || value["capture_artifact_".Length..].Any(c => !(c is >= '0' and <= '9' or >= 'a' and <= 'f')))
            throw new ArgumentException("Artifact ID is invalid.");
    }
    private static T Read<T>(LocalRequestEnvelope request)
    {
        // Scanning the raw object first rejects payloads that name a property twice, so one field
        // cannot carry two values; a JSON null payload is reported as missing.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in request.Payload.EnumerateObject())
            if (!names.Add(property.Name)) throw new JsonException("Duplicate capture property.");
        return JsonSerializer.Deserialize<T>(request.Payload, StrictJson) ?? throw new JsonException("Capture payload is missing.");
    }
    /// <summary>
    /// These helpers always throw; callers rely on that, since code after a failed check continues
    /// as if the check had passed.
    /// </summary>
    private static void Conflict() => throw new CaptureFailure("recognition.artifact_conflict", "采集工件身份、版本或已接收内容冲突；原始数据保留。");
    private static void Stale(long revision) => throw new CaptureFailure("recognition.revision_conflict", "识别文档已变化，请刷新后开始新的采集上传。", revision);
    private static void MissingDocument() => throw new CaptureFailure("recognition.not_found", "识别文档不存在。");
    /// <summary>
    /// The only exception mapped to its own code; DispatchAsync copies Code and the optional
    /// Revision into the error envelope.
    /// </summary>
    private sealed class CaptureFailure : Exception
    {
        public CaptureFailure(string code, string message, long? revision = null) : base(message)
        { Code = code; Revision = revision; }
        public string Code { get; } public long? Revision { get; }
    }
}
