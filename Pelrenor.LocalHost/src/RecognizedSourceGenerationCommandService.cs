/*
 * Handles the local commands for recognized source generations: listing them, fetching one,
 * preparing a new generation from a stored plan, preview and adoption, recording the CAD receipt
 * for it, and recording an audit of its targets. DispatchAsync routes on the command string and
 * maps every outcome to a response envelope. Each write first looks up its operation id; a stored
 * record with a matching request hash and document is replayed instead of being written again. All
 * reads and writes go through one store object that is reached through four interfaces. Reads
 * return the full generation view built by Result.
 */
using System.Linq;
using System.Text.Json;
using Pelrenor.Application;
using Pelrenor.Contracts.Local;
using Pelrenor.Domain;

namespace Pelrenor.LocalHost;

internal sealed class RecognizedSourceGenerationCommandService
{
    private readonly IRecognitionReviewStore _reviews;
    private readonly IRecognizedSourcePlanStore _plans;
    private readonly IRecognizedSourcePreviewStore _previews;
    private readonly IRecognizedSourceGenerationStore _generations;
    /// <summary>
    /// The single store is cast to the plan, preview and generation store interfaces, so the object
    /// passed in must implement all four; otherwise construction fails with InvalidCastException.
    /// </summary>
    public RecognizedSourceGenerationCommandService(IRecognitionReviewStore store)
    {
        _reviews = store; _plans = (IRecognizedSourcePlanStore)store; _previews = (IRecognizedSourcePreviewStore)store; _generations = (IRecognizedSourceGenerationStore)store;
    }
    /// <summary>
    /// The payload is validated before any command is matched. The catch clauses set the error
    /// codes: cancellation counts only when this token was cancelled; revision conflicts become
    /// recognition.revision_conflict; argument, JSON and review validation failures become
    /// recognition.generation_invalid; anything else, including the InvalidDataException raised
    /// while listing, becomes store.failed.
    /// </summary>
    public async Task<LocalResponseEnvelope> DispatchAsync(LocalRequestEnvelope request, CancellationToken token)
    {
        try
        {
            RecognizedSourcePreviewCommandService.ValidatePayload(request.Payload);
            if (request.Command == "list_recognized_source_generations") return await ListAsync(request, token);
            if (request.Command == "get_recognized_source_generation")
            {
                GetRecognizedSourceGenerationRequestDto input = LocalRecognitionCommandService.Read<GetRecognizedSourceGenerationRequestDto>(request);
                // Exactly one identity is allowed. If both ids are null or both are set,
                // ArgumentException is thrown and the caller gets generation_invalid.
                if ((input.GenerationId is null) == (input.OperationId is null)) throw new ArgumentException("Choose one generation identity.");
                StoredRecognizedSourceGeneration? stored = input.GenerationId is null ? await _generations.FindSourceGenerationOperationAsync(input.OperationId!, token) : await _generations.GetSourceGenerationAsync(request.Scope.Id, input.GenerationId, token);
                // An operation id can belong to the receipt or audit command rather than to
                // prepare. In that case the generation is found through the generation id recorded
                // on that receipt or audit.
                if (stored is null && input.OperationId is not null)
                {
                    StoredRecognizedSourceReceipt? receipt = await _generations.FindSourceReceiptOperationAsync(input.OperationId, token);
                    // The audits are searched only when no receipt owns the operation id. The
                    // receipt lookup therefore takes precedence.
                    StoredRecognizedSourceAudit? audit = receipt is null ? await _generations.FindSourceAuditOperationAsync(input.OperationId, token) : null;
                    string? id = receipt?.Receipt.GenerationId ?? audit?.Audit.GenerationId;
                    if (id is not null) stored = await _generations.GetSourceGenerationAsync(request.Scope.Id, id, token);
                }
                // A generation stored under another document is reported as not found. This keeps
                // one scope from reading another's records.
                if (stored is null || stored.Generation.DocumentId != request.Scope.Id) return Missing(request);
                return await Result(request, stored.Generation, token);
            }
            // The replay hash covers the scope id, operation id, client instance id, expected
            // revision and payload, serialized from this anonymous object. Changing its members or
            // their order changes every hash, so stored records would no longer replay. Reads are
            // handled above because they need no hash.
            string hash = RecognitionWorkerFiles.Hash(JsonSerializer.SerializeToUtf8Bytes(new { request.Scope.Id, request.OperationId, request.ClientInstanceId, request.ExpectedRevision, request.Payload }));
            if (request.Command == "prepare_recognized_source_generation")
            {
                PrepareRecognizedSourceGenerationRequestDto input = LocalRecognitionCommandService.Read<PrepareRecognizedSourceGenerationRequestDto>(request);
                // The replay check runs before the revision and adoption checks. A retried prepare
                // therefore still returns its stored generation even after the document revision
                // has moved on.
                StoredRecognizedSourceGeneration? existing = await _generations.FindSourceGenerationOperationAsync(request.OperationId, token);
                if (existing is not null)
                {
                    Replay(existing.RequestSha256, existing.Generation.DocumentId, hash, request);
                    return await Result(request, existing.Generation, token);
                }
                // The records are resolved in a chain: preview, then the adoption for that
                // preview, then the plan the preview names, then the review for the plan's region
                // and mapping. A missing link raises ArgumentException.
                StoredRecognizedSourcePreview? storedPreview = await _previews.GetSourcePreviewAsync(request.Scope.Id, input.PreviewId, token);
                CadRecognizedSourcePreview preview = storedPreview?.Preview ?? throw new ArgumentException("Preview missing.");
                StoredRecognizedSourceAdoption? storedAdoption = await _previews.GetSourceAdoptionAsync(request.Scope.Id, input.PreviewId, token);
                CadRecognizedSourceAdoption adoption = storedAdoption?.Adoption ?? throw new ArgumentException("Adoption missing.");
                StoredRecognizedSourcePlan? storedPlan = await _plans.GetSourcePlanAsync(request.Scope.Id, preview.PlanId, token);
                CadRecognizedSourcePlan plan = storedPlan?.Plan ?? throw new ArgumentException("Plan missing.");
                StoredRecognitionReview? review = await _reviews.LoadReviewAsync(request.Scope.Id, plan.RegionId, plan.MappingId, token);
                // The caller's expected revision, the stored document revision and the review
                // revision must all equal what the plan was built against. For example, a plan
                // with DocumentRevision 7 and a request carrying 8 is a conflict.
                if (request.ExpectedRevision != plan.DocumentRevision || review is null || review.Document.Revision != plan.DocumentRevision || review.Review.Revision != plan.ReviewRevision) throw new CadRecognitionRevisionConflictException();
                // The client must echo the adoption hash and display session it saw, so an
                // adoption replaced since then is rejected.
                if (input.AdoptionSha256 != adoption.AdoptionSha256 || input.DisplaySessionId != adoption.DisplaySessionId) throw new ArgumentException("Adoption changed.");
                CadRecognizedSourceMeasurement measurement = RecognizedSourcePreviewCommandService.Measurement(input.CurrentMeasurement);
                // The generation id is a fresh GUID in "N" format, which is 32 hex digits with no
                // dashes. The authorization time is the server's current UTC time.
                CadRecognizedSourceGeneration generation = CadRecognizedSourceGeneration.Create(plan, preview, adoption, "source_generation_" + Guid.NewGuid().ToString("N"), request.OperationId, request.ClientInstanceId, measurement, DateTimeOffset.UtcNow);
                Written(await _generations.PutSourceGenerationAsync(new StoredRecognizedSourceGeneration(generation, hash), measurement, token));
                // The response is re-read by operation id rather than built from the local object.
                // If the store reports AlreadyApplied because a concurrent request with the same
                // operation id won, the caller gets the generation that was actually stored.
                return await Result(request, (await _generations.FindSourceGenerationOperationAsync(request.OperationId, token))!.Generation, token);
            }
            if (request.Command == "record_recognized_source_receipt")
            {
                // A receipt is recorded against an existing generation. Its own operation id is
                // replayed through the receipt record, and the response is the generation view,
                // not the receipt alone.
                RecordRecognizedSourceReceiptRequestDto input = LocalRecognitionCommandService.Read<RecordRecognizedSourceReceiptRequestDto>(request);
                if (await _generations.FindSourceReceiptOperationAsync(request.OperationId, token) is { } replayed)
                {
                    Replay(replayed.RequestSha256, replayed.DocumentId, hash, request);
                    return await Result(request, (await _generations.GetSourceGenerationAsync(request.Scope.Id, replayed.Receipt.GenerationId, token))!.Generation, token);
                }
                StoredRecognizedSourceGeneration? storedGeneration = await _generations.GetSourceGenerationAsync(request.Scope.Id, input.Receipt.GenerationId, token);
                // A stored generation acts as the authorization for a receipt, so an unknown
                // generation id is rejected.
                CadRecognizedSourceGeneration generation = storedGeneration?.Generation ?? throw new ArgumentException("Authorization missing.");
                // Only the document revision is compared here. Plan and review revisions were
                // already checked when the generation was prepared.
                if (request.ExpectedRevision != generation.DocumentRevision) throw new CadRecognitionRevisionConflictException();
                CadRecognizedSourceReceipt receipt = Receipt(input.Receipt);
                // A 5 second allowance is given for clock skew. For example, a completion 3
                // seconds ahead of server time passes, while one 6 seconds ahead is rejected.
                if (receipt.CompletedAt > DateTimeOffset.UtcNow.AddSeconds(5)) throw new ArgumentException("Receipt completion is in the future.");
                // RegisteredAt is stamped with the server time, separately from the
                // client-reported CompletedAt.
                Written(await _generations.PutSourceReceiptAsync(new StoredRecognizedSourceReceipt(request.Scope.Id, request.OperationId, request.ClientInstanceId, receipt, hash, DateTimeOffset.UtcNow), token));
                return await Result(request, generation, token);
            }
            if (request.Command == "audit_recognized_source_targets")
            {
                AuditRecognizedSourceTargetsRequestDto input = LocalRecognitionCommandService.Read<AuditRecognizedSourceTargetsRequestDto>(request);
                // As with receipts, a reused audit operation id replays only if both the hash and
                // the document match. The response then describes the generation the stored audit
                // points to.
                if (await _generations.FindSourceAuditOperationAsync(request.OperationId, token) is { } replayed)
                {
                    Replay(replayed.RequestSha256, replayed.Audit.DocumentId, hash, request);
                    return await Result(request, (await _generations.GetSourceGenerationAsync(request.Scope.Id, replayed.Audit.GenerationId, token))!.Generation, token);
                }
                StoredRecognizedSourceGeneration? storedGeneration = await _generations.GetSourceGenerationAsync(request.Scope.Id, input.GenerationId, token);
                CadRecognizedSourceGeneration generation = storedGeneration?.Generation ?? throw new ArgumentException("Generation missing.");
                // The plan is dereferenced without a null check. If it is absent, the resulting
                // exception reaches the general catch and is reported as store.failed, not
                // generation_invalid.
                StoredRecognizedSourcePlan storedPlan = (await _plans.GetSourcePlanAsync(request.Scope.Id, generation.PlanId, token))!;
                CadRecognizedSourcePlan plan = storedPlan.Plan;
                // The audit may be created before any receipt exists, in which case a null receipt
                // is passed to CadRecognizedSourceAudit.Create.
                CadRecognizedSourceReceipt? receipt = (await _generations.GetSourceReceiptAsync(request.Scope.Id, generation.Id, token))?.Receipt;
                // This check runs after the store reads. A null target list or any null entry is
                // still rejected before anything is written.
                if (input.Targets is null || input.Targets.Any(x => x is null)) throw new ArgumentException("Audit targets incomplete.");
                CadRecognizedSourceAudit audit = CadRecognizedSourceAudit.Create(plan, generation, receipt, "source_audit_" + Guid.NewGuid().ToString("N"), request.OperationId, input.DrawingIdentity, input.DrawingInstanceId, input.ActivationEpoch, input.ObservedAt, input.SourceUnchanged, input.OperationMarkerState, input.Targets.Select(x => new CadRecognizedSourceObservedTarget(x.LineId, x.Handle, x.TargetFingerprint, x.MarkerGenerationSha256, x.MarkerReceiptSha256)).ToArray(), DateTimeOffset.UtcNow);
                Written(await _generations.PutSourceAuditAsync(new StoredRecognizedSourceAudit(audit, hash), token));
                return await Result(request, generation, token);
            }
            // A command that matches none of the branches is reported as generation_invalid
            // through the ArgumentException catch.
            throw new ArgumentException("Unknown generation command.");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return LocalEnvelopeFactory.Canceled(request); }
        catch (CadRecognitionRevisionConflictException) { return LocalEnvelopeFactory.Error(request, "recognition.revision_conflict", "当前校对或生成计划已变化，请重新核对。"); }
        catch (Exception ex) when (ex is ArgumentException or JsonException or CadRecognitionReviewValidationException) { return LocalEnvelopeFactory.Error(request, "recognition.generation_invalid", "原文生成记录未接受：请核对授权、整区覆盖、操作编号与当前目标事实；不要重放 CAD 生成。"); }
        catch { return LocalEnvelopeFactory.Error(request, "store.failed", "生成记录未完成；请查询原操作并核对 CAD，不能据此再次创建文字。"); }
    }
    /// <summary>
    /// Listing requires an empty payload and an existing document; otherwise it returns not_found.
    /// Each listed generation is re-verified against its stored plan, receipt and latest audit. Any
    /// inconsistency throws InvalidDataException, which fails the whole list as store.failed
    /// instead of skipping the entry.
    /// </summary>
    private async Task<LocalResponseEnvelope> ListAsync(LocalRequestEnvelope request, CancellationToken token)
    {
        LocalRecognitionCommandService.Read<EmptyLocalRequestDto>(request);
        if (await _reviews.GetDocumentAsync(request.Scope.Id, token) is null) return Missing(request);
        var items = new List<RecognizedSourceGenerationSummaryDto>();
        foreach (StoredRecognizedSourceGeneration value in await _generations.ListSourceGenerationsAsync(request.Scope.Id, token))
        {
            // The plan must still match the generation on document, plan hash, drawing identity,
            // drawing instance, activation epoch and document revision. A receipt, if present, is
            // validated against the plan, the generation and the generation's preview. The latest
            // audit must carry this generation id, document and drawing identity. RowCount is
            // taken from the plan's rows, and LastAuditedAt from the latest audit's ObservedAt.
            CadRecognizedSourceGeneration g = value.Generation; StoredRecognizedSourcePlan plan = (await _plans.GetSourcePlanAsync(request.Scope.Id, g.PlanId, token)) ?? throw new System.IO.InvalidDataException("Generation plan is missing."); if (plan.Plan.DocumentId != g.DocumentId || plan.Plan.PlanSha256 != g.PlanSha256 || plan.Plan.DrawingIdentity != g.DrawingIdentity || plan.Plan.DrawingInstanceId != g.DrawingInstanceId || plan.Plan.ActivationEpoch != g.ActivationEpoch || plan.Plan.DocumentRevision != g.DocumentRevision) throw new System.IO.InvalidDataException("Generation plan binding changed."); StoredRecognizedSourceReceipt? receipt = await _generations.GetSourceReceiptAsync(request.Scope.Id, g.Id, token); if (receipt is not null) { CadRecognizedSourcePreview preview = (await _previews.GetSourcePreviewAsync(request.Scope.Id, g.PreviewId, token))?.Preview ?? throw new System.IO.InvalidDataException("Generation preview is missing."); CadRecognizedSourceReceipt.Validate(plan.Plan, g, preview, receipt.Receipt); } StoredRecognizedSourceAudit? audit = await _generations.GetLatestSourceAuditAsync(request.Scope.Id, g.Id, token); if (audit is not null && (audit.Audit.GenerationId != g.Id || audit.Audit.DocumentId != plan.Plan.DocumentId || audit.Audit.DrawingIdentity != plan.Plan.DrawingIdentity)) throw new System.IO.InvalidDataException("Generation audit binding changed."); items.Add(new RecognizedSourceGenerationSummaryDto { GenerationId = g.Id, OperationId = g.OperationId, PlanId = plan.Plan.Id, PlanSha256 = plan.Plan.PlanSha256, RegionId = plan.Plan.RegionId, MappingId = plan.Plan.MappingId, PositionMode = plan.Plan.PositionMode, RowCount = plan.Plan.Rows.Count, AuthorizedAt = g.AuthorizedAt, ExpiresAt = g.ExpiresAt, ReceiptOutcome = receipt?.Receipt.Outcome, RegisteredAt = receipt?.RegisteredAt, LastAuditedAt = audit?.Audit.ObservedAt });
        }
        var result = LocalEnvelopeFactory.Result(request, new ListRecognizedSourceGenerationsResultDto { Items = items });
        // The frame limit is 8 MiB of serialized envelope. A larger list becomes a
        // frame_too_large error; nothing is truncated or deleted.
        return JsonSerializer.SerializeToUtf8Bytes(result, LocalJson.Options).Length <= LocalProtocol.MaxFrameBytes ? result : LocalEnvelopeFactory.Error(request, "protocol.frame_too_large", "生成目录超过响应额度，历史记录保留。");
    }
    /// <summary>
    /// Result builds the full view: the generation, its receipt with RegisteredAt if one exists,
    /// and every audit. It is used after writes and replays as well as for reads. The envelope is
    /// serialized once just to measure its size. If it is over the limit, a write that has already
    /// been stored still comes back as frame_too_large.
    /// </summary>
    private async Task<LocalResponseEnvelope> Result(LocalRequestEnvelope request, CadRecognizedSourceGeneration g, CancellationToken token)
    {
        StoredRecognizedSourceReceipt? r = await _generations.GetSourceReceiptAsync(request.Scope.Id, g.Id, token);
        var result = new GetRecognizedSourceGenerationResultDto { Generation = ToDto(g), Receipt = r is null ? null : ToDto(r.Receipt), RegisteredAt = r?.RegisteredAt, Audits = (await _generations.ListSourceAuditsAsync(request.Scope.Id, g.Id, token)).Select(ToDto).ToList() };
        var envelope = LocalEnvelopeFactory.Result(request, result);
        return JsonSerializer.SerializeToUtf8Bytes(envelope, LocalJson.Options).Length <= LocalProtocol.MaxFrameBytes ? envelope : LocalEnvelopeFactory.Error(request, "protocol.frame_too_large", "生成历史超过响应额度，记录已保留。");
    }
    /// <summary>
    /// AlreadyApplied counts as success, so an idempotent store write with the same content passes.
    /// RevisionConflict maps to a revision conflict, and any other status rejects the request.
    /// </summary>
    private static void Written(RecognitionStoreWriteResult r)
    { if (r.Status == RecognitionStoreWriteStatus.RevisionConflict) throw new CadRecognitionRevisionConflictException(); if (r.Status is not RecognitionStoreWriteStatus.Written and not RecognitionStoreWriteStatus.AlreadyApplied) throw new ArgumentException("Generation history conflicts."); }
    /// <summary>
    /// The request is rejected when the stored request hash differs from the current one, or when
    /// the stored record belongs to another document. For example, reusing an operation id with a
    /// changed payload gives a different hash and returns generation_invalid.
    /// </summary>
    private static void Replay(string previous, string doc, string current, LocalRequestEnvelope r) { if (previous != current || doc != r.Scope.Id) throw new ArgumentException("Generation operation reused with different input."); }
    /// <summary>
    /// The not_found response is shared by the fetch and list commands.
    /// </summary>
    private static LocalResponseEnvelope Missing(LocalRequestEnvelope r) => LocalEnvelopeFactory.Error(r, "recognition.not_found", "生成操作未找到；缺失记录不能证明 CAD 未提交。");
    /// <summary>
    /// The DTO is checked before any field is read. A null receipt, a null target list, a null
    /// target, or null bounds, min or max all raise ArgumentException. The DTO is then mapped into
    /// the domain receipt, with each bounds pair turned into CadBounds3.
    /// </summary>
    internal static CadRecognizedSourceReceipt Receipt(RecognizedSourceReceiptDto r)
    {
        if (r is null || r.Targets is null || r.Targets.Any(t => t is null || t.Bounds?.Min is null || t.Bounds.Max is null)) throw new ArgumentException("Receipt targets incomplete.");
        return new CadRecognizedSourceReceipt(r.GenerationId, r.GenerationSha256, r.PlanId, r.PlanSha256, r.DrawingIdentity, r.DrawingInstanceId, r.ActivationEpoch, r.Outcome, r.SourceFingerprintBefore, r.SourceFingerprintAfter, r.EntityCountBefore, r.EntityCountAfter, r.CompletedAt, r.ErrorCode, r.Targets.Select(t => new CadRecognizedSourceTarget(t.LineId, t.Handle, t.ObjectType, t.TextSha256, t.TargetFingerprint, new CadBounds3(new CadVector3(t.Bounds.Min.X, t.Bounds.Min.Y, t.Bounds.Min.Z), new CadVector3(t.Bounds.Max.X, t.Bounds.Max.Y, t.Bounds.Max.Z)))).ToArray(), r.ReceiptSha256);
    }
    /// <summary>
    /// Copies every generation field one for one into the contract DTO, including the hashes that
    /// bind the generation to its plan, preview, adoption and geometry.
    /// </summary>
    internal static RecognizedSourceGenerationDto ToDto(CadRecognizedSourceGeneration g) => new() { Id = g.Id, DocumentId = g.DocumentId, OperationId = g.OperationId, ClientInstanceId = g.ClientInstanceId, PlanId = g.PlanId, PlanSha256 = g.PlanSha256, PreviewId = g.PreviewId, PreviewSha256 = g.PreviewSha256, AdoptionId = g.AdoptionId, AdoptionSha256 = g.AdoptionSha256, DisplaySessionId = g.DisplaySessionId, GeometrySha256 = g.GeometrySha256, DrawingIdentity = g.DrawingIdentity, DrawingInstanceId = g.DrawingInstanceId, ActivationEpoch = g.ActivationEpoch, DocumentRevision = g.DocumentRevision, AuthorizedAt = g.AuthorizedAt, ExpiresAt = g.ExpiresAt, GenerationSha256 = g.GenerationSha256 };
    /// <summary>
    /// Reverses the mapping done in Receipt, turning each target's bounds back into nested vector
    /// DTOs.
    /// </summary>
    internal static RecognizedSourceReceiptDto ToDto(CadRecognizedSourceReceipt r) => new() { GenerationId = r.GenerationId, GenerationSha256 = r.GenerationSha256, PlanId = r.PlanId, PlanSha256 = r.PlanSha256, DrawingIdentity = r.DrawingIdentity, DrawingInstanceId = r.DrawingInstanceId, ActivationEpoch = r.ActivationEpoch, Outcome = r.Outcome, SourceFingerprintBefore = r.SourceFingerprintBefore, SourceFingerprintAfter = r.SourceFingerprintAfter, EntityCountBefore = r.EntityCountBefore, EntityCountAfter = r.EntityCountAfter, CompletedAt = r.CompletedAt, ErrorCode = r.ErrorCode, ReceiptSha256 = r.ReceiptSha256, Targets = r.Targets.Select(t => new RecognizedSourceTargetDto { LineId = t.LineId, Handle = t.Handle, ObjectType = t.ObjectType, TextSha256 = t.TextSha256, TargetFingerprint = t.TargetFingerprint, Bounds = new CadBounds3Dto { Min = new CadVector3Dto { X = t.Bounds.Min.X, Y = t.Bounds.Min.Y, Z = t.Bounds.Min.Z }, Max = new CadVector3Dto { X = t.Bounds.Max.X, Y = t.Bounds.Max.Y, Z = t.Bounds.Max.Z } } }).ToList() };
    /// <summary>
    /// Each audit row's handles are copied into a new list for the response DTO.
    /// </summary>
    private static RecognizedSourceAuditDto ToDto(StoredRecognizedSourceAudit s) => new() { Id = s.Audit.Id, OperationId = s.Audit.OperationId, GenerationId = s.Audit.GenerationId, ObservedAt = s.Audit.ObservedAt, SourceUnchanged = s.Audit.SourceUnchanged, OperationMarkerState = s.Audit.OperationMarkerState, AuditSha256 = s.Audit.AuditSha256, Rows = s.Audit.Rows.Select(x => new RecognizedSourceAuditRowDto { LineId = x.LineId, Status = x.Status, Handles = x.Handles.ToList() }).ToList() };
}
