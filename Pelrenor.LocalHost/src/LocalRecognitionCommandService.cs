/*
 * Routes recognition commands of the local protocol either to a specialised sub-service or to its
 * own handling of catalog, document and review commands, and turns every outcome into a response
 * envelope. The constructor checks which store interfaces the one store object implements and
 * builds each sub-service only when all the interfaces it needs are present. Commands whose
 * sub-service is null answer "recognition.unavailable" instead of failing. DispatchAsync tests the
 * command families in a fixed order before reaching the switch. Read checks payloads strictly
 * before deserializing, and Mutation, Failure, Missing and Conflict map application results onto
 * envelopes.
 */
using System.Text.Json;
using System.Linq;
using System.Text.Json.Serialization;
using Pelrenor.Application;
using Pelrenor.Contracts.Local;
using Pelrenor.Infrastructure.LocalData;

namespace Pelrenor.LocalHost;

internal sealed class LocalRecognitionCommandService
{
    /// <summary>
    /// Copies the shared LocalJson options but disallows unmapped members, so a misspelled or extra
    /// field raises JsonException and is reported as recognition.review_invalid instead of being
    /// ignored.
    /// </summary>
    private static readonly JsonSerializerOptions StrictJson = new(LocalJson.Options) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// Each field below stays null when the store is null or lacks the interfaces its service
    /// needs, and DispatchAsync tests for that null before delegating.
    /// </summary>
    private readonly IRecognitionReviewStore? _store;
    private readonly RecognitionReviewHandler? _review;
    private readonly RecognitionCaptureArtifactService? _captureArtifacts;
    private readonly IRecognitionCatalogStore? _catalog;
    private readonly RecognitionRunCommandService? _runs;
    private readonly RecognizedSourcePlanCommandService? _sourcePlans;
    private readonly RecognizedSourcePreviewCommandService? _sourcePreviews;
    private readonly RecognizedSourceGenerationCommandService? _sourceGenerations;
    private readonly RecognitionTextCorrectionCommandService? _textCorrections;

    /// <summary>
    /// With a null store every field stays null. Runs need both run and capture-artifact stores,
    /// while text corrections need only the run store. Generation needs generation, preview and
    /// plan stores. Only runs and text corrections receive the worker, and only text corrections
    /// receive the credentials.
    /// </summary>
    public LocalRecognitionCommandService(IRecognitionReviewStore? store, RecognitionWorkerSupervisor? worker = null, CredentialVault? credentials = null)
    {
        _store = store;
        _review = store is null ? null : new RecognitionReviewHandler(store);
        _captureArtifacts = store is IRecognitionCaptureArtifactStore artifacts ? new RecognitionCaptureArtifactService(store, artifacts, null) : null;
        _catalog = store as IRecognitionCatalogStore;
        _runs = store is IRecognitionRunStore && store is IRecognitionCaptureArtifactStore ? new RecognitionRunCommandService(store, worker) : null;
        _sourcePlans = store is IRecognizedSourcePlanStore && store is IRecognitionCaptureArtifactStore ? new RecognizedSourcePlanCommandService(store) : null;
        _sourcePreviews = store is IRecognizedSourcePreviewStore && store is IRecognizedSourcePlanStore ? new RecognizedSourcePreviewCommandService(store) : null;
        _sourceGenerations = store is IRecognizedSourceGenerationStore && store is IRecognizedSourcePreviewStore && store is IRecognizedSourcePlanStore ? new RecognizedSourceGenerationCommandService(store) : null;
        _textCorrections = store is IRecognitionRunStore ? new RecognitionTextCorrectionCommandService(store, worker, credentials) : null;
    }

    /// <summary>
    /// DispatchAsync relies on this having returned true, because a command outside every family
    /// reaches the switch default and comes back as recognition.review_invalid.
    /// </summary>
    public bool CanHandle(string command) => LocalProtocolValidator.IsRecognitionCommand(command);

    public async Task<LocalResponseEnvelope> DispatchAsync(LocalRequestEnvelope request, CancellationToken token)
    {
        // The first matching family predicate wins. An unavailable family returns its own error
        // and never falls through to the generic review handling below.
        if (LocalProtocolValidator.IsRecognitionTextCorrectionCommand(request.Command))
            return _textCorrections is null
                ? LocalEnvelopeFactory.Error(request, "recognition.unavailable", "文本校对存储不可用；人工校对与普通翻译仍可使用。")
                : await _textCorrections.DispatchAsync(request, token).ConfigureAwait(false);
        if (LocalProtocolValidator.IsRecognizedSourceGenerationCommand(request.Command))
            return _sourceGenerations is null
                ? LocalEnvelopeFactory.Error(request, "recognition.unavailable", "原文生成记录存储不可用；请先核对已有 CAD 操作，普通翻译仍可使用。")
                : await _sourceGenerations.DispatchAsync(request, token).ConfigureAwait(false);
        if (LocalProtocolValidator.IsRecognizedSourcePreviewCommand(request.Command))
            return _sourcePreviews is null
                ? LocalEnvelopeFactory.Error(request, "recognition.unavailable", "原文预览存储不可用；普通翻译仍可使用。")
                : await _sourcePreviews.DispatchAsync(request, token).ConfigureAwait(false);
        if (LocalProtocolValidator.IsRecognizedSourcePlanCommand(request.Command))
            return _sourcePlans is null
                ? LocalEnvelopeFactory.Error(request, "recognition.unavailable", "原文计划存储不可用；普通翻译仍可使用。")
                : await _sourcePlans.DispatchAsync(request, token).ConfigureAwait(false);
        if (LocalProtocolValidator.IsRecognitionRunCommand(request.Command))
            return _runs is null
                ? LocalEnvelopeFactory.Error(request, "recognition.unavailable", "识别运行存储不可用；普通翻译仍可使用。")
                : await _runs.DispatchAsync(request, token).ConfigureAwait(false);
        if (LocalProtocolValidator.IsRecognitionCaptureCommand(request.Command))
            return _captureArtifacts is null
                ? LocalEnvelopeFactory.Error(request, "recognition.unavailable", "采集工件存储不可用；普通翻译和可用的文字校对仍可使用。")
                : await _captureArtifacts.DispatchAsync(request, token).ConfigureAwait(false);
        // The review handler is created exactly when the store is non-null, so these two checks
        // fail together.
        if (_store is null || _review is null) return LocalEnvelopeFactory.Error(request, "recognition.unavailable", "识别校对存储不可用，请查看 Host 诊断；普通翻译仍可使用。");
        // Cancellation becomes Canceled only when this token was actually canceled. JSON and
        // argument errors become review_invalid, and anything else, including the
        // InvalidOperationException thrown when the catalog is missing, becomes store.failed.
        try
        {
            // The scope id names the target document. It is ignored by list_recognition_documents,
            // which reads across documents.
            string documentId = request.Scope.Id;
            switch (request.Command)
            {
                case "list_recognition_documents":
                    if (_catalog is null) throw new InvalidOperationException("Recognition catalog is unavailable.");
                    // Catalog listing is not tied to one document, so any nonzero revision is
                    // rejected. Paging continues from AfterDocumentId, and the returned
                    // NextDocumentId is the cursor for the next page.
                    if (request.ExpectedRevision != 0) throw new ArgumentException("Catalog reads have no document revision.");
                    ListRecognitionDocumentsRequestDto list = Read<ListRecognitionDocumentsRequestDto>(request);
                    RecognitionDocumentPage page = await _catalog.ListRecognitionDocumentsAsync(list.DrawingIdentity, list.AfterDocumentId, list.PageSize, token).ConfigureAwait(false);
                    return LocalEnvelopeFactory.Result(request, new ListRecognitionDocumentsResultDto
                    {
                        Items = page.Items.Select(x => new RecognitionCatalogDocumentDto
                        {
                            Document = RecognitionReviewContractMapper.Document(x.Document),
                            CreatedAt = x.CreatedAt, CaptureCount = x.CaptureCount
                        }).ToList(), NextDocumentId = page.NextDocumentId
                    });
                case "list_recognition_capture_artifacts":
                    if (_catalog is null) throw new InvalidOperationException("Recognition catalog is unavailable.");
                    // The result is discarded. The call only enforces that the payload has no
                    // members, because strict options reject any property.
                    Read<EmptyLocalRequestDto>(request);
                    var captureDocument = await _store.GetDocumentAsync(documentId, token).ConfigureAwait(false);
                    if (captureDocument is null) return Missing(request);
                    // A revision of zero skips the check. Otherwise it must equal the stored one:
                    // expecting 3 while the document is at 5 returns a conflict carrying 5.
                    if (request.ExpectedRevision != 0 && request.ExpectedRevision != captureDocument.Revision) return Conflict(request, captureDocument.Revision);
                    IReadOnlyList<RecognitionCaptureCatalogItem> captures = await _catalog.ListRecognitionCapturesAsync(documentId, token).ConfigureAwait(false);
                    return LocalEnvelopeFactory.Result(request, new ListRecognitionCaptureArtifactsResultDto
                    {
                        Document = RecognitionReviewContractMapper.Document(captureDocument),
                        Items = captures.Select(x => new RecognitionCaptureCatalogItemDto
                        {
                            ArtifactId = x.ArtifactId, CaptureId = x.Manifest.CaptureId, RegionId = x.Manifest.RegionId,
                            ByteLength = x.Manifest.ByteLength, Sha256 = x.Manifest.Sha256,
                            CaptureDocumentRevision = x.CaptureDocumentRevision, StoredAt = x.StoredAt
                        }).ToList()
                    });
                case "create_recognition_document":
                    // A new document must start from revision zero. The creation time is taken
                    // from the host clock in UTC, not from the payload.
                    if (request.ExpectedRevision != 0) throw new ArgumentException("initial revision must be zero");
                    var input = Read<CreateRecognitionDocumentRequestDto>(request);
                    return Mutation(request, await _review.CreateDocumentAsync(new CreateRecognitionDocumentCommand(documentId, input.DrawingIdentity, DateTimeOffset.UtcNow), token).ConfigureAwait(false));
                case "get_recognition_document":
                    Read<EmptyLocalRequestDto>(request);
                    RecognitionDocumentInfo? info = await _store.GetDocumentAsync(documentId, token).ConfigureAwait(false);
                    if (info is null) return Missing(request);
                    if (request.ExpectedRevision != 0 && request.ExpectedRevision != info.Revision) return Conflict(request, info.Revision);
                    return LocalEnvelopeFactory.Result(request, RecognitionReviewContractMapper.Document(info));
                case "put_recognition_review":
                    var put = Read<PutRecognitionReviewRequestDto>(request);
                    // The expected revision and operation id go to the handler, which performs the
                    // revision and idempotency checks that Mutation then reports.
                    return Mutation(request, await _review.PutReviewAsync(new PutRecognitionReviewCommand(documentId, request.ExpectedRevision, request.OperationId, RecognitionReviewContractMapper.Initial(put.Review), put.ChangedAt), token).ConfigureAwait(false));
                case "get_recognition_review":
                    var get = Read<GetRecognitionReviewRequestDto>(request);
                    var read = await _review.GetReviewAsync(documentId, get.RegionId, get.MappingId, token).ConfigureAwait(false);
                    // A failed read carries its error, and a canceled one is reported as Canceled
                    // rather than as that error.
                    if (!read.IsSuccess) return Failure(request, read.Error!, read.IsCanceled);
                    // The same zero-means-unchecked rule as get_recognition_document, applied to
                    // the document returned with the review.
                    if (request.ExpectedRevision != 0 && request.ExpectedRevision != read.Value!.Document.Revision) return Conflict(request, read.Value.Document.Revision);
                    return BoundedReviewResult(request, RecognitionReviewContractMapper.Review(read.Value));
                case "update_recognition_review":
                    var update = Read<UpdateRecognitionReviewRequestDto>(request);
                    // Two revisions are checked: the document revision from the envelope and the
                    // review's own ExpectedReviewRevision. The payload's ChangedAt is used both in
                    // the change mapping and as the command timestamp.
                    return Mutation(request, await _review.UpdateReviewAsync(new UpdateRecognitionReviewCommand(documentId, request.ExpectedRevision, update.RegionId, update.MappingId, update.ExpectedReviewRevision, request.OperationId, RecognitionReviewContractMapper.Change(update.Change, update.ChangedAt), update.ChangedAt), token).ConfigureAwait(false));
                default: throw new ArgumentException("unknown recognition command");
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return LocalEnvelopeFactory.Canceled(request); }
        catch (Exception error) when (error is JsonException or ArgumentException) { return LocalEnvelopeFactory.Error(request, "recognition.review_invalid", "识别校对参数无效，请检查行范围、文字和动作字段。"); }
        catch { return LocalEnvelopeFactory.Error(request, "store.failed", "识别校对记录无法读取或保存，请查看诊断。"); }
    }

    /// <summary>
    /// Duplicate property names are rejected only at the payload's top level. Array caps apply to
    /// top-level lists and to lists inside "review" and "change" objects, and all of this runs
    /// before deserialization. A payload that deserializes to null is treated as missing.
    /// </summary>
    internal static T Read<T>(LocalRequestEnvelope request)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in request.Payload.EnumerateObject()) if (!names.Add(property.Name)) throw new JsonException("Duplicate recognition property.");
        Limit(request.Payload, "line_ids", 2000);
        Limit(request.Payload, "candidates", 2000);
        Limit(request.Payload, "lines", 2000);
        if (request.Payload.TryGetProperty("review", out var review) && review.ValueKind == JsonValueKind.Object)
        { Limit(review, "candidates", 2000); Limit(review, "lines", 2000); }
        if (request.Payload.TryGetProperty("change", out var change) && change.ValueKind == JsonValueKind.Object)
        { Limit(change, "line_ids", 2000); Limit(change, "parts", 200); Limit(change, "acknowledged_issue_ids", 256); }
        return JsonSerializer.Deserialize<T>(request.Payload, StrictJson) ?? throw new JsonException("recognition payload is missing");
    }
    /// <summary>
    /// Only arrays are counted. A value of another kind passes here and is left to the
    /// deserializer. With a cap of 2000, 2000 items pass and 2001 throw ArgumentException.
    /// </summary>
    private static void Limit(JsonElement value,string name,int max){ if(value.TryGetProperty(name,out var property)&&property.ValueKind==JsonValueKind.Array&&property.GetArrayLength()>max)throw new ArgumentException("recognition list exceeds its limit"); }
    /// <summary>
    /// Serializes the whole envelope once to measure its UTF-8 size. If it exceeds MaxFrameBytes, a
    /// protocol.frame_too_large error is returned instead, and the stored review is left untouched.
    /// </summary>
    private static LocalResponseEnvelope BoundedReviewResult(LocalRequestEnvelope request,GetRecognitionReviewResultDto review){var result=LocalEnvelopeFactory.Result(request,review);return JsonSerializer.SerializeToUtf8Bytes(result,LocalJson.Options).Length>LocalProtocol.MaxFrameBytes?LocalEnvelopeFactory.Error(request,"protocol.frame_too_large","校对记录超过单次读取上限，请使用更小选区；原记录已保留。"):result;}
    /// <summary>
    /// Maps the store's write status to a wire string. An unexpected success status throws
    /// InvalidOperationException, which the dispatch catch turns into store.failed.
    /// </summary>
    private static LocalResponseEnvelope Mutation(LocalRequestEnvelope request, ApplicationResult<RecognitionStoreWriteResult> result)
    {
        if (!result.IsSuccess) return Failure(request, result.Error!, result.IsCanceled);
        return LocalEnvelopeFactory.Result(request, new RecognitionMutationResultDto
        {
            Status = result.Value!.Status switch { RecognitionStoreWriteStatus.Written => "written", RecognitionStoreWriteStatus.AlreadyApplied => "already_applied", RecognitionStoreWriteStatus.NoChange => "no_change", _ => throw new InvalidOperationException("unexpected store success") },
            CurrentDocumentRevision = result.Value.CurrentDocumentRevision,
            OperationResultRevision = result.Value.OperationResultRevision
        });
    }
    /// <summary>
    /// Cancellation takes precedence over the error. Otherwise the error's code, message, retryable
    /// flag and current revision are forwarded unchanged.
    /// </summary>
    private static LocalResponseEnvelope Failure(LocalRequestEnvelope request, ApplicationError error, bool canceled) =>
        canceled ? LocalEnvelopeFactory.Canceled(request) : LocalEnvelopeFactory.Error(request, error.Code, error.Message, error.Retryable, error.CurrentRevision);
    private static LocalResponseEnvelope Missing(LocalRequestEnvelope request) =>
        LocalEnvelopeFactory.Error(request, "recognition.not_found", "识别文档或区域不存在。");
    /// <summary>
    /// Marked non-retryable and carries the current revision, so the client must refresh before
    /// sending again.
    /// </summary>
    private static LocalResponseEnvelope Conflict(LocalRequestEnvelope request, long revision) =>
        LocalEnvelopeFactory.Error(request, "recognition.revision_conflict", "识别校对版本已变化，请刷新后重新操作。", false, revision);
}
