/*
 * Handles three local commands over recognized source plans: building one from a saved review and
 * capture, fetching one by plan id or by operation id, and listing the summaries for a document.
 * DispatchAsync chooses the branch by command name and turns every exception into a response
 * envelope, so callers always get a result, error or canceled envelope. Building validates the raw
 * payload, deserializes it, replays an earlier result when the operation id was already used with
 * an identical request, checks the stored review and capture against each other, then writes the
 * plan and reads the stored copy back.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Pelrenor.Application;
using Pelrenor.Contracts.Local;
using Pelrenor.Domain;
namespace Pelrenor.LocalHost;

/// <summary>
/// One store object serves as review, capture and plan store; the constructor casts it to all three
/// interfaces, so a store lacking any of them fails with InvalidCastException at construction.
/// </summary>
internal sealed class RecognizedSourcePlanCommandService
{
    /// <summary>
    /// These three fields all refer to the same store instance passed to the constructor.
    /// </summary>
    private readonly IRecognitionReviewStore _reviews;
    private readonly IRecognitionCaptureArtifactStore _captures;
    private readonly IRecognizedSourcePlanStore _plans;
    public RecognizedSourcePlanCommandService(IRecognitionReviewStore store)
    { _reviews = store; _captures = (IRecognitionCaptureArtifactStore)store; _plans = (IRecognizedSourcePlanStore)store; }
    /// <summary>
    /// Errors map to codes by type: cancellation of this token gives Canceled, a revision conflict
    /// gives recognition.revision_conflict, bad input (including an unknown command) gives
    /// recognition.review_invalid, and anything else gives store.failed.
    /// </summary>
    public async Task<LocalResponseEnvelope> DispatchAsync(LocalRequestEnvelope request, CancellationToken token)
    {
        try
        {
            switch (request.Command)
            {
                case "build_recognized_source_plan":
                {
                    CadRecognizedSourcePlan built = await BuildAsync(request, token).ConfigureAwait(false);
                    return LocalEnvelopeFactory.Result(request, ToDto(built));
                }
                case "get_recognized_source_plan":
                {
                    GetRecognizedSourcePlanRequestDto read = LocalRecognitionCommandService.Read<GetRecognizedSourcePlanRequestDto>(request);
                    // Exactly one identity must be given: this throws when both are null or both
                    // are set.
                    if (read.PlanId is null == (read.OperationId is null))
                        throw new ArgumentException("Choose one plan identity.");
                    // The operation-id lookup takes no document id, so the document check below is
                    // what keeps a plan from another document from being returned.
                    StoredRecognizedSourcePlan? loaded = read.PlanId is null
                        ? await _plans.FindSourcePlanOperationAsync(read.OperationId, token).ConfigureAwait(false)
                        : await _plans.GetSourcePlanAsync(request.Scope.Id, read.PlanId, token).ConfigureAwait(false);
                    // A plan found under another document is reported as missing, not as an error,
                    // so its existence is not revealed.
                    if (loaded is null || loaded.Plan.DocumentId != request.Scope.Id)
                        return Missing(request);
                    return LocalEnvelopeFactory.Result(request, ToDto(loaded.Plan));
                }
                case "list_recognized_source_plans":
                {
                    _ = LocalRecognitionCommandService.Read<EmptyLocalRequestDto>(request);
                    // Checking the document first makes an unknown document yield not_found
                    // instead of an empty list.
                    if (await _reviews.GetDocumentAsync(request.Scope.Id, token).ConfigureAwait(false) is null)
                        return Missing(request);
                    IReadOnlyList<StoredRecognizedSourcePlan> plans = await _plans.ListSourcePlansAsync(request.Scope.Id, token).ConfigureAwait(false);
                    return LocalEnvelopeFactory.Result(request, new ListRecognizedSourcePlansResultDto
                    {
                        Items = plans.Select(x => new RecognizedSourcePlanSummaryDto
                        {
                            Id = x.Plan.Id,
                            OperationId = x.Plan.OperationId,
                            RegionId = x.Plan.RegionId,
                            MappingId = x.Plan.MappingId,
                            DocumentRevision = x.Plan.DocumentRevision,
                            ReviewRevision = x.Plan.ReviewRevision,
                            PlanSha256 = x.Plan.PlanSha256,
                            PositionMode = x.Plan.PositionMode,
                            RowCount = x.Plan.Rows.Count,
                            CreatedAt = x.Plan.CreatedAt
                        }).ToList()
                    });
                }
                // The unknown-command ArgumentException is caught below and returned as
                // recognition.review_invalid.
                default:
                    throw new ArgumentException("Unknown source plan command.");
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return LocalEnvelopeFactory.Canceled(request); }
        catch (CadRecognitionRevisionConflictException) { return LocalEnvelopeFactory.Error(request, "recognition.revision_conflict", "原文校对版本已变化，请重载后重新核对字划。"); }
        catch (Exception error) when (error is ArgumentException or JsonException or CadRecognitionReviewValidationException) { return LocalEnvelopeFactory.Error(request, "recognition.review_invalid", "原文计划未建立：请确认所有保留行、对应字划、当前文字版本和位置/样式。跨行重复、行外或未知成员会被拒绝。"); }
        catch { return LocalEnvelopeFactory.Error(request, "store.failed", "原文计划未完成；可按原操作编号查询，不能据此判断 CAD 已生成。"); }
    }
    private async Task<CadRecognizedSourcePlan> BuildAsync(LocalRequestEnvelope request, CancellationToken token)
    {
        // Runs on the raw JSON before deserializing, so duplicate keys and oversized arrays are
        // rejected instead of being handed to the deserializer.
        ValidateInput(request.Payload);
        BuildRecognizedSourcePlanRequestDto input = LocalRecognitionCommandService.Read<BuildRecognizedSourcePlanRequestDto>(request);
        if (input.Offset is null || input.Style is null || input.Assignments is null || input.Assignments.Any(x => x is null || x.MemberIds is null))
            throw new ArgumentException("Incomplete plan input.");
        // The hash covers scope, operation id, client instance, expected revision and the whole
        // deserialized input, so a replay counts as identical only if all of these match.
        string requestHash = RecognitionWorkerFiles.Hash(JsonSerializer.SerializeToUtf8Bytes(new { request.Scope.Id, request.OperationId, request.ClientInstanceId, request.ExpectedRevision, input }));
        StoredRecognizedSourcePlan? existing = await _plans.FindSourcePlanOperationAsync(request.OperationId, token).ConfigureAwait(false);
        // Idempotent replay: the same operation id with the same request hash and document returns
        // the stored plan without touching the review or the capture again.
        if (existing is not null)
        {
            if (existing.RequestSha256 != requestHash || existing.Plan.DocumentId != request.Scope.Id) throw new ArgumentException("Source plan operation was reused.");
            return existing.Plan;
        }
        StoredRecognitionReview loaded = await _reviews.LoadReviewAsync(request.Scope.Id, input.RegionId, input.MappingId, token).ConfigureAwait(false) ?? throw new ArgumentException("Review is missing.");
        // The document revision is checked before any capture work, so a stale client gets a
        // conflict rather than a validation error.
        if (loaded.Document.Revision != request.ExpectedRevision) throw new CadRecognitionRevisionConflictException();
        StoredRecognitionCaptureArtifact artifact = await _captures.GetCaptureArtifactAsync(request.Scope.Id, input.CaptureArtifactId, token).ConfigureAwait(false) ?? throw new ArgumentException("Source capture is missing.");
        CadRecognitionCaptureDto capture = CadRecognitionCaptureSerialization.Read(artifact.Bytes);
        // Four checks tie the capture to this review: usable content, the same region, the
        // manifest hash equal to the hash recorded on the review, and the same drawing identity.
        if (!CadRecognitionCaptureValidation.IsUsable(capture) || capture.RegionId != input.RegionId || artifact.Manifest.Sha256 != loaded.Review.CaptureSha256 || capture.DrawingIdentity != loaded.Document.DrawingIdentity)
            throw new ArgumentException("Plan input does not match the saved capture.");
        // Only lines not marked excluded are passed as the lines to freeze, together with the
        // review revision the client expects.
        CadRecognitionConfirmedSource frozen = loaded.Review.FreezeConfirmedSource(input.ExpectedReviewRevision, loaded.Review.Lines.Where(x => !x.Excluded).Select(x => x.Id));
        RecognizedSourceStyleDto style = input.Style;
        // The id is "source_plan_" followed by 32 hex digits (Guid format "N"); members come from
        // the saved capture, while the offset, style and line assignments come from the request.
        CadRecognizedSourcePlan plan = CadRecognizedSourcePlan.Create(
            "source_plan_" + Guid.NewGuid().ToString("N"), request.Scope.Id, request.OperationId, artifact.ArtifactId,
            capture.SourceFingerprint, request.ExpectedRevision, frozen, capture.DrawingIdentity, input.DrawingInstanceId,
            input.ActivationEpoch, capture.OwnerHandle, input.PositionMode, Vector(input.Offset),
            new(style.Handle, style.Name, style.FontFile, style.BigFontFile, style.XScale, style.ObliqueAngle, style.Vertical, style.FontDescriptorJson, style.Fingerprint),
            capture.Members.Select(x => new CadRecognizedSourceMember(x.MemberId, x.ObjectHandle, x.GeometryFingerprint, Bounds(x.Bounds))).ToArray(),
            input.Assignments.Select(x => new CadRecognizedSourceAssignment(x.LineId, x.ContentVersion, x.TextSha256, x.MemberIds, x.ConfirmedAt)).ToArray(), input.CreatedAt);
        // The request hash is stored with the plan so that a later call with the same operation id
        // can be compared against it.
        RecognitionStoreWriteResult result = await _plans.PutSourcePlanAsync(new(plan, requestHash), token).ConfigureAwait(false);
        if (result.Status == RecognitionStoreWriteStatus.RevisionConflict) throw new CadRecognitionRevisionConflictException();
        // Any status other than Written or AlreadyApplied is reported as invalid input, not as a
        // store failure.
        if (result.Status is not RecognitionStoreWriteStatus.Written and not RecognitionStoreWriteStatus.AlreadyApplied) throw new ArgumentException("Source plan was not saved.");
        // The plan is read back by operation id instead of returning the locally built one, so an
        // Written and an AlreadyApplied write both hand back the stored copy with its own id and hash.
        return (await _plans.FindSourcePlanOperationAsync(request.OperationId, token).ConfigureAwait(false))!.Plan;
    }
    /// <summary>
    /// Walks the whole JSON tree recursively; scalar values pass without checks.
    /// </summary>
    private static void ValidateInput(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonProperty item in value.EnumerateObject())
            {
                // Names are compared ordinally, so {"a":1,"a":2} throws while {"a":1,"A":2}
                // passes.
                if (!names.Add(item.Name)) throw new ArgumentException("Duplicate plan field.");
                ValidateInput(item.Value);
            }
        }
        if (value.ValueKind == JsonValueKind.Array)
        {
            // The limit applies to each array on its own: 5000 elements pass, 5001 throw, at any
            // nesting depth.
            if (value.GetArrayLength() > 5000) throw new ArgumentException("Plan array limit exceeded.");
            foreach (JsonElement item in value.EnumerateArray()) ValidateInput(item);
        }
    }
    /// <summary>
    /// Flattens the domain plan into the contract DTO, copying style, rows and each row's members
    /// with their bounds; the get and build branches both use it.
    /// </summary>
    internal static RecognizedSourcePlanDto ToDto(CadRecognizedSourcePlan plan) => new()
    {
        Id = plan.Id, DocumentId = plan.DocumentId, OperationId = plan.OperationId, CaptureArtifactId = plan.CaptureArtifactId,
        CaptureSha256 = plan.CaptureSha256, SourceFingerprint = plan.SourceFingerprint, RegionId = plan.RegionId,
        MappingId = plan.MappingId, DocumentRevision = plan.DocumentRevision, ReviewRevision = plan.ReviewRevision,
        ConfirmedSourceSha256 = plan.ConfirmedSourceSha256, DrawingIdentity = plan.DrawingIdentity,
        DrawingInstanceId = plan.DrawingInstanceId, ActivationEpoch = plan.ActivationEpoch, OwnerHandle = plan.OwnerHandle,
        PositionMode = plan.PositionMode, Offset = Point(plan.Offset), CreatedAt = plan.CreatedAt, PlanSha256 = plan.PlanSha256,
        Style = new() { Handle = plan.Style.Handle, Name = plan.Style.Name, FontFile = plan.Style.FontFile, BigFontFile = plan.Style.BigFontFile, XScale = plan.Style.XScale, ObliqueAngle = plan.Style.ObliqueAngle, Vertical = plan.Style.Vertical, FontDescriptorJson = plan.Style.FontDescriptorJson, Fingerprint = plan.Style.Fingerprint },
        Rows = plan.Rows.Select(x => new RecognizedSourcePlanRowDto { LineId = x.LineId, Text = x.Text, TextSha256 = x.TextSha256, ContentVersion = x.ContentVersion, ObjectType = x.ObjectType, Position = Point(x.Position), Height = x.Height, Width = x.Width, AngleDegrees = x.AngleDegrees, MembersConfirmedAt = x.MembersConfirmedAt, Members = x.Members.Select(m => new RecognizedSourcePlanMemberDto { Id = m.Id, Handle = m.Handle, GeometrySha256 = m.GeometrySha256, Bounds = Box(m.Bounds) }).ToList() }).ToList()
    };
    /// <summary>
    /// Vector and Bounds convert request DTOs into domain values; Point and Box convert back the
    /// other way for responses.
    /// </summary>
    private static CadVector3 Vector(CadVector3Dto value) => new(value.X, value.Y, value.Z);
    private static CadBounds3 Bounds(CadBounds3Dto value) => new(Vector(value.Min), Vector(value.Max));
    private static CadVector3Dto Point(CadVector3 value) => new() { X = value.X, Y = value.Y, Z = value.Z };
    private static CadBounds3Dto Box(CadBounds3 value) => new() { Min = Point(value.Min), Max = Point(value.Max) };
    /// <summary>
    /// Shared not_found envelope used by both the get and list branches.
    /// </summary>
    private static LocalResponseEnvelope Missing(LocalRequestEnvelope request) => LocalEnvelopeFactory.Error(request, "recognition.not_found", "原文生成计划不存在。");
}
