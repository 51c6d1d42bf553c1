/*
 * Runs the recognition window's actions against the local client for the manager's drawing lease,
 * and loads text-correction runs and source-plan history into the window. LoadTasksAsync copies
 * the window, client, lease and window id, marks the manager busy with its own cancellation
 * source, and routes the action string to listing, paging, creation, restore, save or delegated
 * handlers. After each await the code checks Live with the copied id and returns if it fails,
 * before touching window or fields. LoadTextCorrectionAsync may first load the source recognition
 * run so that the correction is compared against the current mapping.
 */
using System.IO;
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;

namespace Pelrenor.Plugin.AutoCAD.UI;

internal sealed partial class CadRecognitionInputWindowManager
{
  private async Task LoadTasksAsync(string action)
  {
    // Locals keep this call on the same instances if the fields are reassigned during an await.
    var window = _window;
    var client = _client;
    var lease = _lease;
    var id = _windowId;
    // Returns before setting busy state when no window, client or lease is present.
    if (window is null || client is null || lease is null) { return; }
    using var waiting = new CancellationTokenSource();
    var token = waiting.Token;
    // Stored in _waiting while the action runs and cleared in the finally block.
    _waiting = waiting;
    _busy = true;
    window.SetBusy(true);
    try
    {
      try
      {
        if (action is "refresh" or "next")
        {
          // The early return still passes through the finally block, so busy state is cleared.
          if (action == "next" && _nextPage is null) { window.ShowStatus("没有下一页。"); return; }
          // Captured before the list changes so SetTasks can reselect the same document.
          var selected = window.SelectedTask?.Document.DocumentId;
          var result = await client.ListRecognitionDocumentsAsync(
            new() { DrawingIdentity = lease.DrawingIdentity, AfterDocumentId = action == "next" ? _nextPage : null }, token);
          if (!Live(id)) { return; }
          if (action == "refresh") { _tasks.Clear(); }
          foreach (var item in result.Items)
          {
            // Skips documents already listed, so an overlapping page adds no duplicates.
            if (_tasks.All(x => x.Document.DocumentId != item.Document.DocumentId)) { _tasks.Add(item); }
          }
          _nextPage = result.NextDocumentId;
          window.SetTasks(_tasks, selected);
          window.ShowStatus($"已读取 {_tasks.Count} 个任务；目录只显示已提交工件。" +
            (_stale ? " 当前 CAD 已切换，历史仅供查看。" : ""));
          var task = window.SelectedTask;
          if (task is not null)
          {
            var regions = await client.ListRecognitionCaptureArtifactsAsync(
              task.Document.DocumentId, token);
            if (!Live(id)) { return; }
            // The saved artifact is preselected only when the current input belongs to this task.
            window.SetRegions(regions.Items, _inputDocumentId == task.Document.DocumentId ?
              _input.ArtifactId : null);
            // Auto-restore happens only on refresh, with no capture held and at least one saved
            // artifact.
            if (action == "refresh" && _input.Capture is null && regions.Items.Count > 0)
            {
              await RestoreLatestAsync(window, client, task.Document.DocumentId, id, token, true);
            }
          }
        }
        else if (action == "new")
        {
          // Formats as "recognition_" plus 32 hex digits, because "N" drops the hyphens.
          var documentId = $"recognition_{Guid.NewGuid():N}";
          await client.CreateRecognitionDocumentAsync(documentId, lease.DrawingIdentity, token);
          var document = await client.GetRecognitionDocumentAsync(documentId, token);
          if (!Live(id)) { return; }
          // CreatedAt comes from the local clock, not from the host's document.
          var catalog = new RecognitionCatalogDocumentDto { Document = document, CreatedAt = DateTimeOffset.UtcNow };
          _tasks.Add(catalog);
          window.SetTasks(_tasks, documentId);
          window.ShowStatus("已新建独立识别任务；请框选输入区域。");
        }
        else if (action == "regions")
        {
          var selected = window.SelectedTask ?? throw new InvalidOperationException("请先选择任务。");
          var regions = await client.ListRecognitionCaptureArtifactsAsync(selected.Document.DocumentId, token);
          if (!Live(id)) { return; }
          window.SetRegions(regions.Items, null);
          window.ShowStatus($"{regions.Items.Count} 个已保存工件；载入后需重新核对 CAD 才能定位。");
        }
        else if (action is "load" or "resume")
        {
          // With no selected task an empty id is passed; only "resume" passes true.
          await RestoreLatestAsync(window, client, window.SelectedTask?.Document.DocumentId ?? string.Empty, id, token, action == "resume");
        }
        else if (action == "save")
        {
          await SaveAsync(window, client, lease, id, token);
        }
        else if (action.StartsWith("source_", StringComparison.Ordinal))
        {
          await RunSourcePlanActionAsync(action, window, client, id, token);
        }
        else
        {
          await RunActionAsync(action, window, client, id, token);
        }
      }
      catch (OperationCanceledException) when (waiting.IsCancellationRequested)
      {
        // Only cancellation from this action's own source lands here; other cancellations reach
        // the general handler below.
        if (Live(id))
        {
          // Both failure paths drop the pending generate-after-prepare plan and mark a failed save
          // before re-rendering.
          _generateAfterPreparePlan = null;
          if (action == "save") { _input.SaveFailed(); }
          Render(window);
          window.ShowStatus("本地等待已取消。Host 可能已提交；识别请查询上次运行，校对请重载后再操作。");
        }
      }
      catch (Exception ex)
      {
        if (Live(id))
        {
          _generateAfterPreparePlan = null;
          if (action == "save") { _input.SaveFailed(); }
          Render(window);
          window.ShowStatus("操作未完成：" + ex.Message);
        }
      }
    }
    finally
    {
      // Busy state is reset only while the window id is still live.
      if (Live(id))
      {
        _waiting = null;
        _busy = false;
        RefreshWorkflow(window);
        window.SetBusy(false);
      }
    }
  }

  private async Task LoadTextCorrectionAsync(
    CadRecognitionInputWindow window, RecognitionRunDto run, string documentId,
    LocalClient client, CancellationToken token, Guid id)
  {
    EnsureContextCanChange(window);
    // Stage is checked before status, so a failed run of another stage throws instead of showing a
    // reason.
    if (run.Stage != "text_correction") { throw new InvalidDataException("所选运行不是文本 AI 校对。"); }
    if (run.Status != "completed")
    {
      window.ShowStatus("文本 AI：" + TextCorrectionFailureReason(run) + " 原始候选与校对保留，没有自动重试。");
      return;
    }
    var sourceRunId = run.SourceRunId ?? throw new InvalidDataException("文本校对缺少原识别运行绑定。");
    // The source run is reloaded only when a different run or document is currently loaded.
    if (_loadedRun?.RunId != sourceRunId || _inputDocumentId != documentId)
    {
      var sourceRun = await client.GetRecognitionRunAsync(
        documentId, new GetRecognitionRunRequestDto { RunId = sourceRunId }, token);
      await LoadRunAsync(window, client, documentId, sourceRun, id, token);
      if (!Live(id)) { return; }
    }
    var correction = await client.GetRecognitionTextCorrectionAsync(documentId, run.RunId, token);
    if (!Live(id)) { return; }
    // Throws before any field is assigned, so a mismatched correction leaves the existing state
    // unchanged.
    if (correction.SourceRunId != _loadedRun?.RunId || correction.MappingId != _review?.Original.MappingId)
    { throw new InvalidDataException("文本 AI 建议与当前映射不同。"); }
    _textCorrection = correction;
    _textCorrectionRun = run;
    _textCorrectionDocumentId = documentId;
    _lastTextCorrectionOperation = run.OperationId;
    window.SetTextCorrection(correction, run.ConfigurationJson, run.TimeoutSeconds);
    var runs = await client.ListRecognitionRunsAsync(documentId, token);
    if (!Live(id)) { return; }
    window.SetRuns(runs.Items, run.RunId);
    window.ShowStatus(correction.ExecutionKind == "replay" ?
      "已载入离线回放建议；本次新模型请求 0。请逐行对照后明确采用。" :
      $"已载入文本 AI 的 {correction.Lines.Count} 行建议；该记录实际请求 {correction.ModelRequestCount} 次。原始候选与人工原文没有自动替换。");
  }

  private async Task LoadSourceHistoryAsync(
    LocalClient client, CancellationToken token, Guid id, CadRecognitionInputWindow window)
  {
    // Both the document id and the capture's region must exist from an earlier restore or save.
    var documentId = _inputDocumentId ?? throw new InvalidOperationException("请先恢复或保存输入区域。");
    var regionId = _input.Capture?.RegionId ?? throw new InvalidOperationException("请先恢复输入区域。");
    var plans = await client.ListRecognizedSourcePlansAsync(documentId, token);
    var generations = await client.ListRecognizedSourceGenerationsAsync(documentId, token);
    if (!Live(id)) { return; }
    _sourceHistoryDocumentId = documentId;
    // Plans are newest first, with ties broken by descending ordinal Id; generations keep their
    // returned order.
    window.SetSourceHistory(
      regionId,
      plans.Items.Where(x => x.RegionId == regionId)
        .OrderByDescending(x => x.CreatedAt)
        .ThenByDescending(x => x.Id, StringComparer.Ordinal),
      generations.Items.Where(x => x.RegionId == regionId));
  }
}
