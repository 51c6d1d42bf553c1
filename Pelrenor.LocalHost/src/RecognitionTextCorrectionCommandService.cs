/*
 * Handles three correction commands: starting a text-correction run, reading a completed run's
 * suggestions, and adopting one line's suggestion into the live review. Reading accepts only a
 * completed text_correction run, loads its source.json and result.json artifacts, and has
 * RecognitionTextCorrectionProjection validate and project them. Adopting reads that result again,
 * checks that the current review line still matches the snapshot the suggestion was built from,
 * and commits the change through the review store with revision checks. DispatchAsync maps every
 * failure to an error envelope, so a caller gets either a result, a cancellation or a coded error.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Pelrenor.Application;
using Pelrenor.Contracts.Local;
using Pelrenor.Domain;
using Pelrenor.Infrastructure.LocalData;

namespace Pelrenor.LocalHost;

/// <summary>Checkpointed whole-drawing text review against one frozen candidate snapshot.</summary>
internal sealed partial class RecognitionTextCorrectionCommandService
{
    private readonly IRecognitionReviewStore _documents;
    /// <summary>
    /// This is the same object as the review store, cast to the run interface; the constructor
    /// throws if the store does not implement it.
    /// </summary>
    private readonly IRecognitionRunStore _runs;
    private readonly RecognitionWorkerSupervisor _worker;
    private readonly CredentialVault _credentials;

    public RecognitionTextCorrectionCommandService(IRecognitionReviewStore documents, RecognitionWorkerSupervisor worker, CredentialVault credentials)
    { _documents = documents; _runs = (IRecognitionRunStore)documents; _worker = worker; _credentials = credentials; }

    /// <summary>
    /// The catch order matters. Request errors keep their own code. Cancellation counts as canceled
    /// only when this caller's token fired. Argument, JSON and data errors become review_invalid.
    /// Anything else becomes store.failed, which tells the client the outcome is unknown.
    /// </summary>
    public async Task<LocalResponseEnvelope> DispatchAsync(LocalRequestEnvelope request, CancellationToken token)
    {
        try
        {
            switch (request.Command)
            {
                case "correct_recognition_text":
                    return LocalEnvelopeFactory.Result(request, RecognitionRunCommandService.ToDto(await RunAsync(request, token).ConfigureAwait(false)));
                case "get_recognition_text_correction":
                {
                    var input = LocalRecognitionCommandService.Read<GetRecognitionTextCorrectionRequestDto>(request);
                    var result = LocalEnvelopeFactory.Result(request, await ReadResultAsync(request.Scope.Id, input.RunId, token).ConfigureAwait(false));
                    // The envelope is serialized once only to measure it. An oversized result is
                    // replaced by an error, and the stored artifacts stay as they are.
                    return JsonSerializer.SerializeToUtf8Bytes(result, LocalJson.Options).Length <= LocalProtocol.MaxFrameBytes
                        ? result
                        : LocalEnvelopeFactory.Error(request, "protocol.frame_too_large", "文本建议超过单次读取上限；完整工件保留，请缩小下一次识别区域。");
                }
                case "apply_recognition_text_correction":
                    return await ApplyAsync(request, token).ConfigureAwait(false);
                // This falls into the ArgumentException catch and is reported as review_invalid.
                default: throw new ArgumentException("Unknown correction command.");
            }
        }
        catch (CorrectionRequestException exception)
        { return LocalEnvelopeFactory.Error(request, exception.Code, exception.Message); }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        { return LocalEnvelopeFactory.Canceled(request); }
        catch (Exception exception) when (exception is ArgumentException or JsonException or InvalidDataException)
        { return LocalEnvelopeFactory.Error(request, "recognition.review_invalid", "文本 AI 输入、结果或行绑定无效；原候选和校对保留，请检查参数或重新载入。"); }
        catch
        { return LocalEnvelopeFactory.Error(request, "store.failed", "文本 AI 操作状态未确定，请查询原运行或重载校对；不会自动重新请求模型。"); }
    }

    /// <summary>
    /// A missing artifact throws InvalidDataException, so it is reported as review_invalid rather
    /// than as a store failure.
    /// </summary>
    private async Task<RecognitionTextCorrectionResultDto> ReadResultAsync(string documentId, string runId, CancellationToken token)
    {
        var run = await _runs.GetRunAsync(documentId, runId, token).ConfigureAwait(false);
        if (run is null || run.Stage != "text_correction" || run.Status != "completed") throw Invalid("这次文本校对没有成功结果；请查看原运行状态。");
        var source = await _runs.ReadRunArtifactAsync(documentId, runId, "source.json", token).ConfigureAwait(false)
                     ?? throw new InvalidDataException("Correction source is missing.");
        var result = await _runs.ReadRunArtifactAsync(documentId, runId, "result.json", token).ConfigureAwait(false)
                     ?? throw new InvalidDataException("Correction result is missing.");
        return RecognitionTextCorrectionProjection.Result(run, source, result);
    }

    private async Task<LocalResponseEnvelope> ApplyAsync(LocalRequestEnvelope request, CancellationToken token)
    {
        var input = LocalRecognitionCommandService.Read<ApplyRecognitionTextCorrectionRequestDto>(request);
        // A default timestamp or a negative expected review revision is rejected before any store
        // access.
        if (input.ChangedAt == default || input.ExpectedReviewRevision < 0) throw new ArgumentException("Missing adoption identity.");
        var run = await _runs.GetRunAsync(request.Scope.Id, input.RunId, token).ConfigureAwait(false) ?? throw Invalid("文本校对运行不存在。");
        var result = await ReadResultAsync(request.Scope.Id, input.RunId, token).ConfigureAwait(false);
        var suggestion = result.Lines.SingleOrDefault(x => x.LineId == input.LineId) ?? throw Invalid("建议不属于所选行。");
        // The review is located by the run's own region and source mapping, never by ids the
        // request supplies.
        var review = await _documents.LoadReviewAsync(request.Scope.Id, run.RegionId, run.SourceMappingId, token).ConfigureAwait(false)
                     ?? throw Invalid("当前校对映射不存在。");
        var line = review.Review.Lines.SingleOrDefault(x => x.Id == input.LineId) ?? throw Invalid("本行已合并、拆分或移除，不能采用旧建议。");
        // A retry of the same adoption has to pass. After the first adoption the line carries this
        // run id and the proposed text, and its content version has probably moved, say from 3 to
        // 4. Without this flag the version check below would refuse the retry instead of letting
        // the store report AlreadyApplied or NoChange.
        var alreadyAdopted = line.AdoptedTextCorrectionRunId == run.RunId && line.SourceText == suggestion.ProposedSourceText;
        // An excluded line is refused even if it was adopted before. Otherwise the line's version
        // and text must still equal what the suggestion was computed from.
        if (line.Excluded || (!alreadyAdopted && (line.ContentVersion != suggestion.ContentVersion || line.SourceText != suggestion.SourceText)))
            throw Invalid("本行已经修改或排除。旧建议仅供对照；请重新运行文本校对或人工编辑。");
        var change = CadRecognitionReviewChange.AdoptTextSuggestion(
            input.LineId, suggestion.ProposedSourceText, run.RunId,
            suggestion.Uncertainties.Select((reason, index) => CadRecognitionIssue.Create(
                "ai-uncertainty-" + RecognitionWorkerFiles.Hash(Encoding.UTF8.GetBytes(run.RunId + "\0" + input.LineId + "\0" + index.ToString(CultureInfo.InvariantCulture))),
                CadRecognitionIssueKind.Uncertainty, reason)));
        // The store checks both the document revision and the review revision, plus the operation
        // id. Any concurrent edit surfaces as RevisionConflict rather than overwriting it.
        var write = await _documents.CommitReviewChangeAsync(request.Scope.Id, request.ExpectedRevision, run.RegionId, run.SourceMappingId,
            input.ExpectedReviewRevision, request.OperationId, change, input.ChangedAt, token).ConfigureAwait(false);
        // A concurrent edit is reported as a revision conflict so the client reloads instead of
        // retrying blindly.
        if (write.Status == RecognitionStoreWriteStatus.RevisionConflict) throw Conflict();
        if (write.Status is not (RecognitionStoreWriteStatus.Written or RecognitionStoreWriteStatus.AlreadyApplied or RecognitionStoreWriteStatus.NoChange))
            throw Invalid("AI 建议未能采用；请重载校对并核对原操作。");
        return LocalEnvelopeFactory.Result(request, new RecognitionMutationResultDto
        {
            Status = write.Status is RecognitionStoreWriteStatus.Written ? "written" : write.Status is RecognitionStoreWriteStatus.AlreadyApplied ? "already_applied" : "no_change",
            CurrentDocumentRevision = write.CurrentDocumentRevision,
            OperationResultRevision = write.OperationResultRevision,
        });
    }

    private static CorrectionRequestException Invalid(string message) => new("recognition.review_invalid", message);
    private static CorrectionRequestException Unavailable(string message) => new("recognition.unavailable", message);
    private static CorrectionRequestException Conflict() => new("recognition.revision_conflict", "当前校对版本已变化；请重载后再明确操作。");

    /// <summary>
    /// Carries an error code next to the message so DispatchAsync can return it unchanged.
    /// </summary>
    private sealed class CorrectionRequestException(string code, string message) : Exception(message)
    { public string Code { get; } = code; }
}
