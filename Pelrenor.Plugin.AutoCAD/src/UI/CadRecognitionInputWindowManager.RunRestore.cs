/*
 * Restores the selected task's recognition state into the input window from runs held by the local
 * client. RestoreLatestAsync picks the newest completed local OCR run for the selected capture
 * region and loads it through LoadRunAsync, plus the latest text correction. Failing that, it
 * downloads only the capture, clears review state and reloads source history. Both methods return
 * early whenever Live(id) is false after an await. They share manager fields such as _input,
 * _inputDocumentId, _loadedRun and _review, and throw InvalidDataException when downloaded data
 * does not match _lease.DrawingIdentity.
 */
using System.IO;
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.UI;

internal sealed partial class CadRecognitionInputWindowManager
{
    private async Task RestoreLatestAsync(
        CadRecognitionInputWindow window,
        LocalClient client,
        string documentId,
        Guid id,
        CancellationToken token,
        bool restoreReview = true)
    {
        // Runs before any request, so a refusal happens before anything here changes.
        EnsureContextCanChange(window);
        var document = window.SelectedTask ?? throw new InvalidOperationException("请先选择任务。");
        var artifact = window.SelectedArtifact ?? throw new InvalidOperationException("此任务暂无区域，请先框选散线文字。");
        var runs = await client.ListRecognitionRunsAsync(document.Document.DocumentId, token);
        // Sorting by StartedAt with an ordinal RunId tie-break makes every LastOrDefault below
        // pick one definite latest run, even when two runs share a start time.
        var orderedRuns = runs.Items.Where(x => x.CaptureArtifactId == artifact.ArtifactId).OrderBy(x => x.StartedAt)
            .ThenBy(x => x.RunId, StringComparer.Ordinal).ToList();
        // These take the latest run of each stage whatever its status. They feed the parameter
        // setters at the end on both branches, so when no runs exist those setters receive null.
        var localOcr = orderedRuns.LastOrDefault(x => x.Stage == "local_recognition");
        var correction = orderedRuns.LastOrDefault(x => x.Stage == "text_correction");
        // When restoreReview is false this stays null, and only the input is restored.
        var completedOcr = restoreReview ? orderedRuns.LastOrDefault(x => x.Stage == "local_recognition" && x.Status == "completed") : null;
        if (completedOcr != null)
        {
            await LoadRunAsync(window, client, document.Document.DocumentId, completedOcr, id, token);
            if (!Live(id)) return;
            var latestCorrection = orderedRuns.LastOrDefault(x => x.Stage == "text_correction");
            if (latestCorrection != null)
            {
                await LoadTextCorrectionAsync(window, latestCorrection, document.Document.DocumentId, client, token, id);
                if (!Live(id)) return;
            }
            window.ShowStatus("已恢复区域和最近成功校对；可用的历史 AI 建议一并载入。新模型请求 0；定位、预览或生成前仍需核对当前 CAD。");
        }
        else
        {
            var capture = await client.DownloadRecognitionCaptureAsync(document.Document.DocumentId, artifact.ArtifactId, token);
            if (!Live(id)) return;
            // A capture from another drawing identity throws before ClearReview, so the current
            // review is left intact.
            if (capture.DrawingIdentity != _lease.DrawingIdentity)
                throw new InvalidDataException("历史工件不属于此图纸身份。");
            ClearReview(window);
            _input.Loaded(capture, artifact.ArtifactId, artifact.Sha256);
            _inputDocumentId = document.Document.DocumentId;
            // Clears save and upload identifiers so ones from earlier input don't carry over to
            // the restored capture.
            _saveOperationId = null; _uploadArtifactId = null; _uploadRevision = null;
            window.SetRuns(orderedRuns, localOcr?.RunId);
            Render(window);
            await LoadSourceHistoryAsync(client, token, id, window);
            if (!Live(id)) return;
            window.ShowStatus(restoreReview ? "已恢复输入；此区域尚无成功 OCR 结果，可以明确开始识别。" : "已恢复输入，未载入校对。定位前需核对当前 CAD。");
        }
        window.SetRegionParameters(localOcr?.ConfigurationJson, correction?.ConfigurationJson, correction?.TimeoutSeconds);
        window.SetLocalRunParameters(localOcr);
    }

    private async Task LoadRunAsync(
        CadRecognitionInputWindow window,
        LocalClient client,
        string documentId,
        RecognitionRunDto run,
        Guid id,
        CancellationToken token)
    {
        // A text-correction run is handed off whole and loads no OCR artifacts.
        if (run.Stage == "text_correction")
        {
            await LoadTextCorrectionAsync(window, run, documentId, client, token, id);
            return;
        }
        // A run that is not completed only reports its failure, and nothing is downloaded.
        if (run.Status != "completed") { window.ShowStatus($"运行 {run.RunId}：{LocalRunFailure(run)} 未创建可用校对结果；没有自动重跑。"); return; }
        var recognized = await client.GetRecognitionDocumentAsync(documentId, token);
        if (recognized.DrawingIdentity != _lease.DrawingIdentity) throw new InvalidDataException("识别记录不属于当前图纸身份。");
        var capture = await client.DownloadRecognitionCaptureAsync(documentId, run.CaptureArtifactId, token);
        var review = await client.GetRecognitionReviewAsync(documentId, run.RegionId, run.MappingId, token);
        // The review must belong to this exact run and come from worker execution. Otherwise
        // loading stops here, before any manager state is touched.
        if (review.RunId != run.RunId || review.EvidenceOrigin != "worker_execution")
            throw new InvalidDataException("校对记录未绑定 Host 实测运行。");
        var initial = await client.DownloadRecognitionRunArtifactAsync(documentId, run, "image-initial.png", token);
        var selected = await client.DownloadRecognitionRunArtifactAsync(documentId, run, "image.png", token);
        var raw = await client.DownloadRecognitionRunArtifactAsync(documentId, run, "result.json", token);
        var runs = await client.ListRecognitionRunsAsync(documentId, token);
        var catalog = await client.ListRecognitionCaptureArtifactsAsync(documentId, token);
        // Every download finishes before this check, so a superseded load discards its results
        // without changing state.
        if (!Live(id)) return;
        // State is reset only when switching run or document. Reloading the same run keeps plan,
        // preview, generation and correction state.
        if (_loadedRun?.RunId != run.RunId || _inputDocumentId != documentId)
        {
            EnsureContextCanChange(window);
            ResetSourcePlanState();
            ResetSourcePreviewHistory();
            ResetSourceGenerationState();
            ClearSourceHistory(window);
            ResetTextCorrectionState();
        }
        // Reloads the capture only when a different artifact is held. Single throws unless the
        // catalog has exactly one entry for that artifact.
        if (_input.ArtifactId != run.CaptureArtifactId)
            _input.Loaded(capture, run.CaptureArtifactId, catalog.Items.Single(x => x.ArtifactId == run.CaptureArtifactId).Sha256);
        _inputDocumentId = documentId;
        _loadedRun = run;
        RefreshSourcePlanReview(window, review);
        _review = review; _runDocumentId = documentId; _lastRunOperationId = run.OperationId;
        window.ShowReview(review, run, initial, selected, raw);
        Render(window);
        window.SetTasks(_tasks, documentId);
        window.SetRegions(catalog.Items, run.CaptureArtifactId);
        // Lists only local_recognition runs, with this run selected.
        window.SetRuns(runs.Items.Where(x => x.Stage == "local_recognition"), run.RunId);
        await LoadSourceHistoryAsync(client, token, id, window);
        if (!Live(id)) return;
        window.ShowStatus($"已载入 {review.Lines.Count} 个完整文字行。选择初始或最终渲染候选，保存修改并逐行确认；还没有生成 CAD 文字。");
    }
}
