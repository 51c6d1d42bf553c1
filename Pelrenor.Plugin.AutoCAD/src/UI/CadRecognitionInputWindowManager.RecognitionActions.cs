/*
 * Routes a named action from the recognition input window to the local client and records the
 * results in shared fields. Text-correction actions are tried first. "recognize" starts a run
 * under a fresh operation id and stores it in the pending, last and running fields. "query_run"
 * and "load_run" then read a run back through LoadRunAsync. Other actions list runs, reload the
 * review or pass review edits to ChangeReviewAsync. After each await, a false Live(id) makes the
 * method return before it changes any field or the window.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.UI;

internal sealed partial class CadRecognitionInputWindowManager
{
    /// <summary>
    /// Handles one action and returns. An action name that no branch matches does nothing.
    /// </summary>
    private async Task RunActionAsync(string action, CadRecognitionInputWindow window, LocalClient client, Guid id, CancellationToken token)
    {
        // The text-correction handler gets the first chance at every action. When it returns true
        // the action is consumed and nothing below runs.
        if (await PerformTextCorrectionActionAsync(window, client, action, token, id).ConfigureAwait(true))
            return;
        if (action is "recognize" or "recognize_with_snapshot")
        {
            EnsureCurrent();
            // A pending id means an earlier run's outcome was never confirmed, so a second run is
            // refused until the user queries it.
            if (_pendingRunOperationId is not null)
                throw new InvalidOperationException(
                    "上次运行状态未知，请先查询；不会自动重复请求。");
            var inputDocumentId = _inputDocumentId
                ?? throw new InvalidOperationException("请先保存输入区域。");
            var artifactId = _input.ArtifactId
                ?? throw new InvalidOperationException("请先保存输入区域。");
            // The snapshot is cleared in the finally block after every live run, so each SHX run
            // needs a freshly captured one.
            if (window.EnableShx && _shxInput is null)
                throw new InvalidOperationException(
                    "SHX 当前选区快照缺失，请重新明确开始识别。");
            var request = new RunRecognitionRequestDto
            {
                CaptureArtifactId = artifactId,
                ConfigurationJson = window.ConfigurationJson,
                ShxInput = window.EnableShx ? _shxInput : null,
                EnableOcr = window.EnableOcr,
                ShxSettings = window.EnableShx ? window.ShxSettings : null,
                TimeoutSeconds = window.LocalTimeoutSeconds,
            };
            // The current document is read to get its Revision, which is sent with the run
            // request.
            var doc = await client.GetRecognitionDocumentAsync(inputDocumentId, token)
                .ConfigureAwait(true);
            if (!Live(id))
                return;
            // The "N" format gives 32 hex digits with no hyphens.
            var operationId = Guid.NewGuid().ToString("N");
            // Publish the retry identity and exact document before the
            // HTTP request.
            _pendingRunOperationId = operationId;
            // _lastRunOperationId outlives the pending id, so query_run can still find the most
            // recent run after the pending id is cleared.
            _lastRunOperationId = operationId;
            _runningOperationId = operationId;
            _runDocumentId = inputDocumentId;
            window.ShowStatus("Host 正在执行所选本地识别路线；SHX 只处理隔离副本。连接断开后可查询同一操作；本阶段没有在线 AI。");
            try
            {
                var run = await client.RunRecognitionAsync(
                    inputDocumentId, doc.Revision, operationId, request, token)
                    .ConfigureAwait(true);
                if (!Live(id))
                    return;
                // The pending id is cleared only after a response arrives. Any other exception
                // leaves it set, so query_run can ask about the same operation later.
                _pendingRunOperationId = null;
                await LoadRunAsync(window, client, inputDocumentId, run, id, token)
                    .ConfigureAwait(true);
            }
            catch (LocalRemoteException exception) when (
                exception.Code == "recognition.review_invalid"
                || exception.Code == "recognition.unavailable")
            {
                // Host refused this operation. Clear the pending retry
                // identity; never silently re-run.
                if (Live(id))
                    _pendingRunOperationId = null;
                // The exception still reaches the caller after the pending id is cleared.
                throw;
            }
            finally
            {
                // Success and failure drop this window's SHX binding permit.
                if (Live(id))
                {
                    _runningOperationId = null;
                    _shxInput = null;
                }
            }
            return;
        }
        if (action == "query_run")
        {
            var queryDocument = _runDocumentId
                ?? throw new InvalidOperationException("还没有运行记录；可从任务列出历史运行。");
            // An unconfirmed run is queried in preference to the last known run.
            var operationId = _pendingRunOperationId ?? _lastRunOperationId
                ?? throw new InvalidOperationException("还没有待查询操作。");
            var run = await client.GetRecognitionRunAsync(
                queryDocument, new GetRecognitionRunRequestDto { OperationId = operationId }, token)
                .ConfigureAwait(true);
            if (!Live(id))
                return;
            // Running is a readable non-terminal state, not an error; any
            // other status drops the pending operation.
            if (run.Status != "running")
                _pendingRunOperationId = null;
            await LoadRunAsync(window, client, queryDocument, run, id, token).ConfigureAwait(true);
            return;
        }
        if (action == "runs")
        {
            // The selected task's document is used when there is one, otherwise the saved input
            // document.
            var runDocument = window.SelectedTask?.Document.DocumentId ?? _inputDocumentId
                ?? throw new InvalidOperationException("请先选择任务。");
            var result = await client.ListRecognitionRunsAsync(runDocument, token).ConfigureAwait(true);
            if (!Live(id))
                return;
            // The window receives every listed run, and its SelectedRun is what load_run later
            // reads.
            window.SetRuns(result.Items);
            window.ShowStatus($"{result.Items.Count} 个运行记录；初始/最终图像和候选由 Host 保留。");
            return;
        }
        if (action == "load_run")
        {
            // Unlike listing runs, loading one has no fallback and requires a selected task.
            var runDocument = window.SelectedTask?.Document.DocumentId
                ?? throw new InvalidOperationException("请先选择任务。");
            var run = window.SelectedRun
                ?? throw new InvalidOperationException("请先列出并选择识别记录。");
            await LoadRunAsync(window, client, runDocument, run, id, token).ConfigureAwait(true);
            return;
        }
        if (action == "refresh_review")
        {
            // The review is located by the loaded run's region and mapping ids within the input
            // document.
            var run = _loadedRun ?? throw new InvalidOperationException("请先载入成功的识别记录。");
            var review = await client.GetRecognitionReviewAsync(
                _inputDocumentId!, run.RegionId, run.MappingId, token).ConfigureAwait(true);
            if (!Live(id))
                return;
            // This call runs while _review still holds the previous review.
            RefreshSourcePlanReview(window, review);
            _review = review;
            window.SetReview(review);
            window.ShowStatus("已从 Host 重载校对；本地未保存编辑已替换。");
            return;
        }
        // Every other review-changing action goes through ChangeReviewAsync. Names outside this
        // set are ignored.
        if (action is "edit" or "adopt" or "confirm" or "merge" or "exclude" or "split_save")
            await ChangeReviewAsync(window, client, action, id, token).ConfigureAwait(true);
    }
}
