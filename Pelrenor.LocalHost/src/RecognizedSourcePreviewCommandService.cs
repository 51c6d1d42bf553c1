/*
 * Serves three local commands on recognized-source previews: reading a preview, submitting a
 * measured preview of a source plan, and adopting a stored preview. Submit and adopt are
 * idempotent by operation id, because each stores a hash of its canonical request and a repeated
 * operation id must carry the same hash and document. Before either writes, CurrentPlan checks the
 * plan against the latest review, and Result builds every success reply and caps its size.
 * DispatchAsync turns each thrown failure into an error envelope, so callers always get a response
 * rather than an exception.
 */
using System.Text.Json;
using Pelrenor.Application;
using Pelrenor.Contracts.Local;
using Pelrenor.Domain;

namespace Pelrenor.LocalHost;

/// <summary>
/// The constructor reads plans, previews and reviews from one store object, so that object must
/// implement all three store interfaces.
/// </summary>
internal sealed class RecognizedSourcePreviewCommandService
{
    /// <summary>
    /// The serialized reply must fit in one protocol frame, so the frame limit is reused as the
    /// reply cap.
    /// </summary>
    private const int MaximumResponseBytes = LocalProtocol.MaxFrameBytes;
    private readonly IRecognitionReviewStore _reviews;
    private readonly IRecognizedSourcePlanStore _plans;
    private readonly IRecognizedSourcePreviewStore _previews;
    /// <summary>
    /// Both casts run at construction, so a store lacking either interface fails here with
    /// InvalidCastException rather than on the first request.
    /// </summary>
    public RecognizedSourcePreviewCommandService(IRecognitionReviewStore store)
    {
        _reviews = store;
        _plans = (IRecognizedSourcePlanStore)store;
        _previews = (IRecognizedSourcePreviewStore)store;
    }
    /// <summary>
    /// The catch clauses sort failures into replies: cancellation counts only when this token asked
    /// for it, and a revision conflict gets its own code. Argument, JSON and review-validation
    /// errors share the invalid-review code, and any other exception is reported as a failed store
    /// operation.
    /// </summary>
    public async Task<LocalResponseEnvelope> DispatchAsync(LocalRequestEnvelope request, CancellationToken token)
    {
        try
        {
            // The payload is checked for every command, including reads and unknown commands,
            // before any DTO is deserialized.
            ValidatePayload(request.Payload);
            if (request.Command == "get_recognized_source_preview")
            {
                GetRecognizedSourcePreviewRequestDto input = LocalRecognitionCommandService.Read<GetRecognizedSourcePreviewRequestDto>(request);
                // The comparison is true when both identities are null or both are set, so exactly
                // one must be supplied.
                if (input.PreviewId == null == (input.OperationId == null)) throw new ArgumentException("Choose one preview identity.");
                // An operation id is first tried as a submit operation; if none matches, it is
                // tried as an adopt operation and that adoption's preview is loaded.
                StoredRecognizedSourcePreview? stored = input.PreviewId != null ? await _previews.GetSourcePreviewAsync(request.Scope.Id, input.PreviewId, token) : (await _previews.FindSourcePreviewOperationAsync(input.OperationId!, token) ?? (await _previews.FindSourceAdoptionOperationAsync(input.OperationId!, token) is {} adoption ? await _previews.GetSourcePreviewAsync(request.Scope.Id, adoption.Adoption.PreviewId, token) : null));
                // A record found by operation id is not scoped to the document, so its document id
                // is checked here against the request scope.
                if (stored == null || stored.Preview.DocumentId != request.Scope.Id) return Missing(request);
                return await Result(request, stored.Preview, token);
            }
            // Only these fields go into the hash, so a retry that changes any of them counts as
            // different input.
            var canonical = new { documentId = request.Scope.Id, operationId = request.OperationId, clientInstanceId = request.ClientInstanceId, expectedRevision = request.ExpectedRevision, payload = request.Payload };
            string requestHash = RecognitionWorkerFiles.Hash(JsonSerializer.SerializeToUtf8Bytes(canonical));
            if (request.Command == "submit_recognized_source_preview")
            {
                SubmitRecognizedSourcePreviewRequestDto input = LocalRecognitionCommandService.Read<SubmitRecognizedSourcePreviewRequestDto>(request);
                // On replay the stored preview is returned unchanged, without validating the plan
                // again or writing anything.
                if (await _previews.FindSourcePreviewOperationAsync(request.OperationId, token) is {} stored) { Replay(stored.RequestSha256, stored.Preview.DocumentId, requestHash, request); return await Result(request, stored.Preview, token); }
                // This throws a revision conflict when the review, the document revision or the
                // confirmed source has moved since the plan was made.
                CadRecognizedSourcePlan plan = await CurrentPlan(request, input.PlanId, token);
                // The client must name the plan digest it measured against; a stale digest is
                // rejected before a preview is created.
                if (input.PlanSha256 != plan.PlanSha256) throw new ArgumentException("Plan digest changed.");
                // The preview id is a fresh GUID in "N" form, so two requests with different
                // operation ids never share an id.
                CadRecognizedSourcePreview preview = CadRecognizedSourcePreview.Create(plan, "source_preview_" + Guid.NewGuid().ToString("N"), request.OperationId, request.ClientInstanceId, Measurement(input.Measurement), input.DisplayKind, input.DisplaySessionId, input.DisplayedAt, DateTimeOffset.UtcNow);
                Written(await _previews.PutSourcePreviewAsync(new StoredRecognizedSourcePreview(preview, requestHash), token));
                // The reply is read back by operation id rather than built from the local preview,
                // so when the write reports AlreadyApplied the stored record returned is the one that
                // won.
                return await Result(request, (await _previews.FindSourcePreviewOperationAsync(request.OperationId, token))!.Preview, token);
            }
            if (request.Command == "adopt_recognized_source_preview")
            {
                AdoptRecognizedSourcePreviewRequestDto input = LocalRecognitionCommandService.Read<AdoptRecognizedSourcePreviewRequestDto>(request);
                // A replayed adoption replies with the preview it adopted, and Result then
                // attaches the stored adoption.
                if (await _previews.FindSourceAdoptionOperationAsync(request.OperationId, token) is {} stored) { Replay(stored.RequestSha256, stored.Adoption.DocumentId, requestHash, request); return await Result(request, (await _previews.GetSourcePreviewAsync(request.Scope.Id, stored.Adoption.PreviewId, token))!.Preview, token); }
                // The preview must belong to the request's document, and its own plan id is used,
                // not one supplied by the client.
                CadRecognizedSourcePreview preview = (await _previews.GetSourcePreviewAsync(request.Scope.Id, input.PreviewId, token))?.Preview ?? throw new ArgumentException("Preview is missing.");
                CadRecognizedSourcePlan plan = await CurrentPlan(request, preview.PlanId, token);
                CadRecognizedSourceMeasurement current = Measurement(input.CurrentMeasurement);
                CadRecognizedSourceAdoption candidate = CadRecognizedSourceAdoption.Create(plan, preview, "source_adoption_" + Guid.NewGuid().ToString("N"), request.OperationId, request.ClientInstanceId, input.DisplaySessionId, input.PreviewSha256, input.UserConfirmed, current, DateTimeOffset.UtcNow);
                // The store receives the new measurement alongside the adoption record.
                Written(await _previews.PutSourceAdoptionAsync(new StoredRecognizedSourceAdoption(candidate, requestHash), current, token));
                // The reply is built from the preview, and Result looks up the adoption just
                // written to attach it.
                return await Result(request, preview, token);
            }
            // This exception reaches the invalid-review reply, so an unknown command gets the same
            // code as bad input.
            throw new ArgumentException("Unknown source preview command.");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return LocalEnvelopeFactory.Canceled(request); }
        catch (CadRecognitionRevisionConflictException) { return LocalEnvelopeFactory.Error(request, "recognition.revision_conflict", "原文计划或校对已变化，请重新生成完整预览。"); }
        catch (Exception exception) when (exception is ArgumentException or JsonException or CadRecognitionReviewValidationException) { return LocalEnvelopeFactory.Error(request, "recognition.review_invalid", "预览未采用：请核对完整行、显示会话、期限、源/样式/周边及所有阻挡项。"); }
        catch { return LocalEnvelopeFactory.Error(request, "store.failed", "预览记录未完成；请查询原操作编号，不能据此执行 CAD 生成。"); }
    }
    /// <summary>
    /// Returns the plan only if it still matches the stored review. A missing plan is treated as
    /// bad input, while any mismatch is reported as a revision conflict.
    /// </summary>
    private async Task<CadRecognizedSourcePlan> CurrentPlan(LocalRequestEnvelope request, string planId, CancellationToken token)
    {
        StoredRecognizedSourcePlan? stored = await _plans.GetSourcePlanAsync(request.Scope.Id, planId, token);
        CadRecognizedSourcePlan? plan = stored?.Plan;
        if (plan == null) throw new ArgumentException("Plan missing.");
        StoredRecognitionReview? review = await _reviews.LoadReviewAsync(request.Scope.Id, plan.RegionId, plan.MappingId, token);
        // Five checks: the review exists, the document revision equals both the client's expected
        // revision and the plan's, the review revision matches, and freezing the non-excluded
        // lines yields the plan's confirmed-source digest.
        if (review == null || review.Document.Revision != request.ExpectedRevision || review.Document.Revision != plan.DocumentRevision || review.Review.Revision != plan.ReviewRevision || review.Review.FreezeConfirmedSource(plan.ReviewRevision, review.Review.Lines.Where(x => !x.Excluded).Select(x => x.Id)).SourceSha256 != plan.ConfirmedSourceSha256) throw new CadRecognitionRevisionConflictException();
        return plan;
    }
    /// <summary>
    /// Every successful reply, whether new or replayed, is built here.
    /// </summary>
    private async Task<LocalResponseEnvelope> Result(LocalRequestEnvelope request, CadRecognizedSourcePreview preview, CancellationToken token)
    {
        RecognizedSourcePreviewDto dto = ToDto(preview);
        // The adoption is looked up by preview id, so a read shows whether the preview has since
        // been adopted.
        StoredRecognizedSourceAdoption? adoption = await _previews.GetSourceAdoptionAsync(request.Scope.Id, preview.Id, token);
        dto.Adoption = adoption == null ? null : ToDto(adoption.Adoption);
        LocalResponseEnvelope response = LocalEnvelopeFactory.Result(request, dto);
        // The reply is serialized once just to measure it. For example, a preview with many
        // collision rows that exceeds the frame limit is replaced by an error asking for a smaller
        // region.
        return JsonSerializer.SerializeToUtf8Bytes(response, LocalJson.Options).Length <= MaximumResponseBytes ? response : LocalEnvelopeFactory.Error(request, "recognition.review_invalid", "预览诊断超出响应额度，请缩小区域。");
    }
    /// <summary>
    /// For example, a stored hash equal to the new hash but under another document id still throws,
    /// because an operation id cannot move between documents.
    /// </summary>
    private static void Replay(string previous, string doc, string hash, LocalRequestEnvelope r) { if (previous != hash || doc != r.Scope.Id) throw new ArgumentException("Preview operation reused with different input."); }
    /// <summary>
    /// RevisionConflict maps to the revision-conflict reply; any status other than Written or AlreadyApplied
    /// counts as a failed save.
    /// </summary>
    private static void Written(RecognitionStoreWriteResult result) { if (result.Status == RecognitionStoreWriteStatus.RevisionConflict) throw new CadRecognitionRevisionConflictException(); if (result.Status is not (RecognitionStoreWriteStatus.Written or RecognitionStoreWriteStatus.AlreadyApplied)) throw new ArgumentException("Preview not saved."); }
    /// <summary>
    /// Walks the JSON tree recursively. Property names are compared ordinally, so "Id" and "id" are
    /// distinct, but {"a":1,"a":2} throws. The 20000 limit applies to each array on its own, not to
    /// the total; scalars pass unchecked.
    /// </summary>
    internal static void ValidatePayload(JsonElement value) { if (value.ValueKind == JsonValueKind.Object) { HashSet<string> names = new(StringComparer.Ordinal); foreach (JsonProperty p in value.EnumerateObject()) { if (!names.Add(p.Name)) throw new ArgumentException("Duplicate preview field."); ValidatePayload(p.Value); } } if (value.ValueKind == JsonValueKind.Array) { if (value.GetArrayLength() > 20000) throw new ArgumentException("Preview array exceeds budget."); foreach (JsonElement child in value.EnumerateArray()) ValidatePayload(child); } }
    /// <summary>
    /// Rejects a null probe, null rows, or any row missing bounds, min, max or collisions, or
    /// holding a null collision. An empty row list passes, and each row is copied into domain
    /// objects held in arrays.
    /// </summary>
    internal static CadRecognizedSourceMeasurement Measurement(RecognizedSourceNativeProbeDto? m) { if (m?.Rows == null || m.Rows.Any(x => x == null || x.Bounds == null || x.Bounds.Min == null || x.Bounds.Max == null || x.Collisions == null || x.Collisions.Any(c => c == null))) throw new ArgumentException("Preview measurement is incomplete."); return new CadRecognizedSourceMeasurement(m.Schema, m.PlanId, m.PlanSha256, m.DrawingInstanceId, m.ActivationEpoch, m.SourceFingerprint, m.StyleFingerprint, m.ToolSha256, m.ContextSha256, m.EntityCountBefore, m.EntityCountAfter, m.RollbackClean, m.MeasuredAt, m.Rows.Select(x => new CadRecognizedSourceMeasuredRow(x.LineId, new CadBounds3(new CadVector3(x.Bounds.Min.X, x.Bounds.Min.Y, x.Bounds.Min.Z), new CadVector3(x.Bounds.Max.X, x.Bounds.Max.Y, x.Bounds.Max.Z)), x.Collisions.Select(c => new CadRecognizedSourceCollision(c.Handle, c.ObjectType, c.Blocking, c.Reason)).ToArray())).ToArray()); }
    /// <summary>
    /// Reverses Measurement, turning arrays back into lists so that replies reproduce the submitted
    /// probe shape.
    /// </summary>
    internal static RecognizedSourceNativeProbeDto ToDto(CadRecognizedSourceMeasurement m) => new() { Schema = m.Schema, PlanId = m.PlanId, PlanSha256 = m.PlanSha256, DrawingInstanceId = m.DrawingInstanceId, ActivationEpoch = m.ActivationEpoch, SourceFingerprint = m.SourceFingerprint, StyleFingerprint = m.StyleFingerprint, ToolSha256 = m.ToolSha256, ContextSha256 = m.ContextSha256, EntityCountBefore = m.EntityCountBefore, EntityCountAfter = m.EntityCountAfter, RollbackClean = m.RollbackClean, MeasuredAt = m.MeasuredAt, Rows = m.Rows.Select(x => new RecognizedSourceNativeProbeRowDto { LineId = x.LineId, Bounds = new CadBounds3Dto { Min = new CadVector3Dto { X = x.Bounds.Min.X, Y = x.Bounds.Min.Y, Z = x.Bounds.Min.Z }, Max = new CadVector3Dto { X = x.Bounds.Max.X, Y = x.Bounds.Max.Y, Z = x.Bounds.Max.Z } }, Collisions = x.Collisions.Select(c => new RecognizedSourceNativeCollisionDto { Handle = c.Handle, ObjectType = c.ObjectType, Blocking = c.Blocking, Reason = c.Reason }).ToList() }).ToList() };
    internal static RecognizedSourcePreviewDto ToDto(CadRecognizedSourcePreview p) => new() { Id = p.Id, DocumentId = p.DocumentId, OperationId = p.OperationId, ClientInstanceId = p.ClientInstanceId, PlanId = p.PlanId, PlanSha256 = p.PlanSha256, DocumentRevision = p.DocumentRevision, ReviewRevision = p.ReviewRevision, Measurement = ToDto(p.Measurement), GeometrySha256 = p.GeometrySha256, DisplayKind = p.DisplayKind, DisplaySessionId = p.DisplaySessionId, DisplayedAt = p.DisplayedAt, CreatedAt = p.CreatedAt, ExpiresAt = p.ExpiresAt, PreviewSha256 = p.PreviewSha256 };
    internal static RecognizedSourceAdoptionDto ToDto(CadRecognizedSourceAdoption a) => new() { Id = a.Id, DocumentId = a.DocumentId, OperationId = a.OperationId, ClientInstanceId = a.ClientInstanceId, PreviewId = a.PreviewId, PreviewSha256 = a.PreviewSha256, DisplaySessionId = a.DisplaySessionId, PlanId = a.PlanId, PlanSha256 = a.PlanSha256, GeometrySha256 = a.GeometrySha256, RemeasuredAt = a.RemeasuredAt, ConfirmedAt = a.ConfirmedAt, AdoptionSha256 = a.AdoptionSha256 };
    /// <summary>
    /// Used only by the read command, both when no record is found and when it belongs to another
    /// document.
    /// </summary>
    private static LocalResponseEnvelope Missing(LocalRequestEnvelope r) => LocalEnvelopeFactory.Error(r, "recognition.not_found", "原文预览未找到。");
}
