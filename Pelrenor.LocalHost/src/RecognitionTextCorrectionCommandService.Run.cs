using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Pelrenor.Application;
using Pelrenor.Contracts.Local;
using Pelrenor.Contracts.TranslationWorker;

namespace Pelrenor.LocalHost;

internal sealed partial class RecognitionTextCorrectionCommandService
{
    /// <summary>
    /// The AI text-correction run: the retained lines of the source run's current review are frozen
    /// as the run's input, and the recognition worker asks the model once (live, with the DeepSeek
    /// key from the vault) or replays an earlier response. The run binds to the source run, its
    /// mapping and the review revision the caller saw, under a mapping id of its own (derived from
    /// its run id, as every run's is); the result is verified as a later read verifies it before
    /// the run is published, and the review itself is left untouched.
    /// </summary>
    private async Task<StoredRecognitionRun> RunAsync(LocalRequestEnvelope request, CancellationToken token)
    {
        var input = LocalRecognitionCommandService.Read<CorrectRecognitionTextRequestDto>(request);
        // The replay package is capped at 1 MiB, as the plug-in reads it.
        if (input.SourceRunId is null || input.ExpectedReviewRevision < 0 || input.Model is null || !Regex.IsMatch(input.Model, "^[A-Za-z0-9][A-Za-z0-9._:-]{0,127}$")
            || input.DomainHint is null || input.DomainHint.Length > 2000 || input.MaxOutputTokens is < 1 or > 65_536 || input.MaxInputCharacters is < 1 or > 200_000
            || input.TimeoutSeconds is < 1 or > 600 || input.ReplayResponseJson?.Length > 1_048_576)
            throw new ArgumentException("Invalid text correction parameters.");
        var replay = input.ReplayResponseJson is null ? [] : Encoding.UTF8.GetBytes(input.ReplayResponseJson);
        if (replay.Length > 0) RecognitionWorkerFiles.Json(replay).Dispose();
        var configuration = JsonSerializer.Serialize(new
        {
            execution_kind = replay.Length > 0 ? "replay" : "live", model = input.Model, domain_hint = input.DomainHint,
            max_output_tokens = input.MaxOutputTokens, max_input_characters = input.MaxInputCharacters
        });
        var config = Encoding.UTF8.GetBytes(configuration);
        // Every input that shapes the run goes into this hash, so a retry under the same operation
        // returns the earlier run only when it asks for exactly the same thing.
        var requestSha = RecognitionWorkerFiles.Hash(JsonSerializer.SerializeToUtf8Bytes(new
        {
            document_id = request.Scope.Id, operation_id = request.OperationId, client_instance_id = request.ClientInstanceId,
            expected_revision = request.ExpectedRevision, source_run_id = input.SourceRunId, expected_review_revision = input.ExpectedReviewRevision,
            configuration_json = configuration, timeout_seconds = input.TimeoutSeconds, replay_sha256 = replay.Length > 0 ? RecognitionWorkerFiles.Hash(replay) : null
        }));
        var sameOperation = await _runs.FindRunOperationAsync(request.OperationId, token).ConfigureAwait(false);
        if (sameOperation is not null)
        {
            if (sameOperation.DocumentId != request.Scope.Id || sameOperation.RequestSha256 != requestSha) throw Invalid("同一操作 ID 已用于不同的文本校对请求。");
            return sameOperation;
        }
        var source = await _runs.GetRunAsync(request.Scope.Id, input.SourceRunId, token).ConfigureAwait(false);
        if (source is null || source.Stage != "local_recognition" || source.Status != "completed") throw Invalid("原识别运行不存在或没有成功结果。");
        var review = await _documents.LoadReviewAsync(request.Scope.Id, source.RegionId, source.MappingId, token).ConfigureAwait(false)
                     ?? throw Invalid("当前校对映射不存在。");
        if (review.Review.Revision != input.ExpectedReviewRevision) throw Conflict();
        var frozen = RecognitionTextCorrectionProjection.Input(review.Review);
        string? apiKey = null;
        if (replay.Length == 0)
        {
            using var lease = await _credentials.ExportForWorkerInitializationAsync([WorkerCredentialNames.DeepSeekApiKey], token).ConfigureAwait(false);
            if (!lease.Entries.TryGetValue(WorkerCredentialNames.DeepSeekApiKey, out apiKey)) throw Unavailable("尚未设置 DeepSeek 凭据；可载入响应离线回放，人工校对仍可使用。");
        }
        RecognitionWorkerIdentity identity;
        try { identity = await _worker.VerifyAsync(token).ConfigureAwait(false); }
        catch (IOException) { throw Unavailable("固定本地识别包未就绪；请检查 Host 的 recognition 目录，人工校对仍可使用。"); }
        var runId = "run_" + Guid.NewGuid().ToString("N");
        var run = new StoredRecognitionRun(runId, request.Scope.Id, request.OperationId, request.ClientInstanceId, request.ExpectedRevision, source.CaptureArtifactId,
            source.RegionId, "mapping_" + runId, RecognitionWorkerFiles.Hash(frozen), RecognitionWorkerFiles.Hash(config), configuration, requestSha,
            identity.BuildId, identity.ManifestSha256, "running", null, DateTimeOffset.UtcNow, null, null, [])
        {
            Stage = "text_correction", SourceRunId = source.RunId, SourceMappingId = source.MappingId, SourceReviewRevision = review.Review.Revision, TimeoutSeconds = input.TimeoutSeconds
        };
        var begun = await _runs.BeginRunAsync(run, token).ConfigureAwait(false);
        if (begun.Status == RecognitionRunWriteStatus.AlreadyApplied) return begun.Run!;
        if (begun.Status == RecognitionRunWriteStatus.RevisionConflict) throw Conflict();
        if (begun.Status != RecognitionRunWriteStatus.Written) throw Invalid("文本校对运行未能建立：" + begun.Status);
        var artifacts = new List<RecognitionRunArtifactBytes>();
        try
        {
            var execution = await _worker.RunAsync(run, replay, config, input.TimeoutSeconds, token, frozen, apiKey, null, null, null).ConfigureAwait(false);
            artifacts.AddRange(execution.Artifacts);
            if (execution.Status != "completed")
                return (await _runs.FailRunAsync(run.DocumentId, run.RunId, execution.Status, execution.ErrorCode!, artifacts, DateTimeOffset.UtcNow, CancellationToken.None).ConfigureAwait(false))!;
            token.ThrowIfCancellationRequested();
            RecognitionTextCorrectionProjection.Result(run, artifacts.Single(x => x.Descriptor.Name == "source.json").Bytes, artifacts.Single(x => x.Descriptor.Name == "result.json").Bytes);
            var write = await _runs.CompleteTextCorrectionRunAsync(run.DocumentId, run.RunId, artifacts, DateTimeOffset.UtcNow, token).ConfigureAwait(false);
            if (write.Status is RecognitionRunWriteStatus.Written) return write.Run!;
            // The document or the source review moved while the model ran: nothing is adopted and
            // the run ends failed.
            return (await _runs.FailRunAsync(run.DocumentId, run.RunId, "failed", "completion_revision_conflict", artifacts, DateTimeOffset.UtcNow, CancellationToken.None).ConfigureAwait(false))!;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return (await _runs.FailRunAsync(run.DocumentId, run.RunId, "canceled", "operation_canceled", artifacts, DateTimeOffset.UtcNow, CancellationToken.None).ConfigureAwait(false))!; }
        catch { return (await _runs.FailRunAsync(run.DocumentId, run.RunId, "failed", "result_validation_failed", artifacts, DateTimeOffset.UtcNow, CancellationToken.None).ConfigureAwait(false))!; }
    }
}
