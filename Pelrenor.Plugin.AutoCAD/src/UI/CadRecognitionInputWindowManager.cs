/*
 * Shows a modeless AutoCAD window where the user frames a drawing region, saves it as a capture
 * artifact through the local client, and starts CAD-side steps. Show resets all state, subscribes
 * to document events and triggers a first refresh. Request routes each window action: some pass a
 * context guard, some only clear the source preview, some become a single native request, and the
 * rest go to LoadTasksAsync. A native request is announced by id through the dispatch callback,
 * claimed with TryTakeNative and finished with CompleteNative. A window id, regenerated on Show
 * and Close, is checked by Live after every await so results for a replaced window are dropped.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
namespace Pelrenor.Plugin.AutoCAD.UI;
internal sealed partial class CadRecognitionInputWindowManager
{
    /// <summary>
    /// The open window; null means closed, and Live and Request treat it as the on/off switch.
    /// </summary>
    CadRecognitionInputWindow? _window;

    Document? _document;

    CadDocumentOperationLease? _lease;

    LocalClient? _client;

    /// <summary>
    /// Generation token for the current window; async continuations and native requests capture it,
    /// and Close replaces it so they fail Live afterwards.
    /// </summary>
    Guid _windowId;

    string? _nextPage;

    /// <summary>
    /// Host recognition document that saves go to; created lazily by SaveAsync, or set to the
    /// selected task's document on a new capture.
    /// </summary>
    string? _inputDocumentId;

    /// <summary>
    /// Reused across save retries of the same capture so the upload keeps one operation id; a new
    /// capture clears it.
    /// </summary>
    string? _saveOperationId;

    /// <summary>
    /// Artifact id last reported by upload progress, so a retry can ask the host whether that
    /// upload already completed.
    /// </summary>
    string? _uploadArtifactId;

    /// <summary>
    /// Document revision pinned at the first save attempt of a capture; retries upload against the
    /// same revision.
    /// </summary>
    long? _uploadRevision;

    /// <summary>
    /// The single outstanding native request; cleared when claimed, timed out, cancelled or
    /// invalidated.
    /// </summary>
    CadRecognitionNativeRequest? _pending;

    /// <summary>
    /// Cancelled by cancel, Invalidate and Close; while it is non-null, Invalidate leaves _busy
    /// set.
    /// </summary>
    CancellationTokenSource? _waiting;

    /// <summary>
    /// While true, every action except the context guard, preview clearing and cancel is ignored.
    /// </summary>
    bool _busy;

    /// <summary>
    /// Set by Invalidate and only cleared by Show, so a window stays read-only for CAD actions
    /// after any document switch.
    /// </summary>
    bool _stale;

    Action<string>? _dispatch;

    /// <summary>
    /// Timeout for the CAD callback to claim _pending; see QueueNative.
    /// </summary>
    DispatcherTimer? _commandWait;

    /// <summary>
    /// A non-null _pendingRunOperationId blocks a new SHX recognition until the earlier operation
    /// is queried.
    /// </summary>
    string? _pendingRunOperationId, _lastRunOperationId, _runDocumentId, _runningOperationId;

    RecognitionRunDto? _loadedRun;

    GetRecognitionReviewResultDto? _review;

    RecognitionShxInputDto? _shxInput;

    /// <summary>
    /// Set when an SHX recognition queues its snapshot; cleared by cancel, Invalidate and
    /// ResetRecognitionState.
    /// </summary>
    bool _shxSnapshotRequested;

    /// <summary>
    /// The three split fields below are reset together in ResetRecognitionState.
    /// </summary>
    List<RecognitionSplitPartDto>? _pendingSplitParts;

    string? _pendingSplitLineId, _pendingSplitMapping;

    long _pendingSplitContentVersion;

    GetRecognizedSourceGenerationResultDto? _sourceGeneration;

    string? _sourceGenerationOperationId;

    string? _sourceGenerationDocumentId;

    bool _sourceGenerationPending;

    CadRecognizedSourceNativeResult? _sourceGenerationCandidate;

    RecognizedSourceReceiptDto? _pendingSourceReceipt;

    /// <summary>
    /// Cleared by every path that clears the source preview, including cancel and Invalidate.
    /// </summary>
    string? _generateAfterPreparePlan;

    string? _sourceHistoryDocumentId;

    bool _sourcePlanFromHistory;

    RecognizedSourceStyleDto? _sourceStyle;

    CadVector3Dto? _sourceOffset;

    string? _sourceMode;

    RecognizedSourcePlanDto? _sourcePlan;

    string? _sourcePlanOperationId;

    string? _sourcePlanDocumentId;

    bool _sourcePlanPending;

    CadRecognizedSourceTransient? _sourceTransient;

    RecognizedSourcePreviewDto? _sourcePreview;

    CadRecognizedSourceNativeResult? _sourcePreviewCandidate;

    string? _sourcePreviewOperationId;

    string? _sourcePreviewDocumentId;

    bool _sourcePreviewPending;

    int _ownSourceMeasurement;

    string? _pendingTextCorrectionOperation;

    string? _lastTextCorrectionOperation;

    string? _textCorrectionDocumentId;

    RecognitionTextCorrectionResultDto? _textCorrection;

    RecognitionRunDto? _textCorrectionRun;

    public void Show(
        Document document,
        CadDocumentOperationLease lease,
        LocalClient client,
        Action<string> dispatch)
    {
        // Tears down any previous window first, so event handlers are not subscribed twice and
        // that window's id stops being live.
        Close();
        _document = document;
        _lease = lease;
        _client = client;
        _dispatch = dispatch;
        _windowId = Guid.NewGuid();
        _input = new RecognitionInputState();
        _tasks.Clear();
        _nextPage = null;
        _stale = false;
        _inputDocumentId = null;
        _saveOperationId = null;
        _uploadArtifactId = null;
        _uploadRevision = null;
        ResetRecognitionState();
        ResetSourcePlanState();
        ResetSourcePreviewHistory();
        ResetSourceGenerationState();
        _sourceHistoryDocumentId = null;
        var window = new CadRecognitionInputWindow(Request);
        _window = window;
        window.Closed += (_, _) =>
        {
            // A late Closed event from an older window must not close the one that replaced it.
            if (ReferenceEquals(_window, window)) Close();
        };
        // Both handlers are removed in Close.
        Application.DocumentManager.DocumentActivated += DocumentChanged;
        Application.DocumentManager.DocumentToBeDestroyed += DocumentClosing;
        StartPreviewLifecycle();
        try
        {
            Application.ShowModelessWindow(window);
            // The first refresh is deferred until the window is on screen; the guard drops it if
            // the window was replaced meanwhile.
            window.Dispatcher.BeginInvoke(() =>
            {
                if (ReferenceEquals(_window, window)) Request("refresh");
            });
        }
        catch
        {
            // Undoes the event subscriptions and state before rethrowing.
            Close();
            throw;
        }
    }

    void Request(string action)
    {
        if (_window is null) return;
        // Actions that change the input or source context; an InvalidOperationException from
        // EnsureContextCanChange is shown as status and the action is dropped.
        if (action is "capture" or "load" or "resume" or "load_run" or "recognize"
            or "source_history_plan" or "source_preview_flow"
            or "source_history_generation" or "source_prepare_generation"
            or "source_execute_generation" or "source_members" or "source_context"
            or "source_plan" or "source_generate_flow" or "source_adopt_preview"
            or "source_open_workspace")
        {
            try { EnsureContextCanChange(_window); }
            catch (InvalidOperationException error)
            {
                _window.ShowStatus(error.Message);
                return;
            }
        }
        if (action is "source_clear_preview" or "source_dirty"
            or "source_position_changed")
        {
            // Example: source_position_changed with nothing previewed refreshes the workflow
            // silently; source_dirty with nothing previewed changes nothing visible;
            // source_clear_preview always reports the clear.
            var wasTransient = _sourceTransient is not null
                || _sourcePreview is not null;
            _generateAfterPreparePlan = null;
            ClearSourcePreview();
            if (!wasTransient && action != "source_dirty") RefreshWorkflow(_window);
            if (wasTransient || action == "source_clear_preview")
                _window.ShowStatus("当前预览已清除；Host 历史记录保留。");
            return;
        }
        // These actions make any existing preview out of date before they run.
        if (action is "capture" or "exclude" or "load" or "edit" or "resume"
            or "load_run" or "adopt" or "merge" or "text_ai_adopt"
            or "source_members" or "source_context" or "source_plan"
            or "source_split") ClearSourcePreview();
        // Handled before the busy check so it works while work is outstanding.
        if (action == "cancel")
        {
            _shxSnapshotRequested = false;
            _shxInput = null;
            // Only a pending SHX snapshot is dropped locally; other native requests stay for their
            // callback or timer.
            if (_pending?.Action == "source_shx_snapshot") {
                _pending = null;
                _commandWait?.Stop();
                _commandWait = null;
                _busy = false;
                _window.SetBusy(false);
                RestoreWindow();
            }
            _generateAfterPreparePlan = null;
            ClearSourcePreview();
            CancelRecognition();
            _waiting?.Cancel();
            _window.ShowStatus("已请求取消并清除原文预览；结果以 Host 记录为准。请查询原操作。");
            return;
        }
        if (_busy) return;
        // With SHX enabled, recognition first takes an SHX snapshot in CAD, and is refused while
        // an earlier run operation is still unresolved.
        if (action == "recognize" && _window.EnableShx)
        {
            if (_pendingRunOperationId is not null)
            {
                _window.ShowStatus("上次识别状态待查询，请先查询原操作。");
                return;
            }
            _shxSnapshotRequested = true;
            QueueNative("source_shx_snapshot");
            return;
        }
        // CAD-side actions go through the native queue; all others start LoadTasksAsync without
        // awaiting it.
        if (action is "capture" or "verify" or "locate" or "locate_line"
            or "source_members" or "source_context" or "source_probe"
            or "source_preview" or "source_adopt_preview"
            or "source_prepare_generation" or "source_commit_generation"
            or "source_audit_generation" or "source_recover_receipt"
            or "source_handoff_workspace" or "source_split") QueueNative(action);
        else _ = LoadTasksAsync(action);
    }

    async Task SaveAsync(
        CadRecognitionInputWindow window,
        LocalClient client,
        CadDocumentOperationLease lease,
        Guid id,
        CancellationToken token)
    {
        // A capture is required; SaveAsync does nothing if the capture's artifact is already
        // saved.
        var capture = _input.Capture ??
            throw new InvalidOperationException("请先框选区域。");
        if (_input.ArtifactId is not null)
        {
            window.ShowStatus("当前工件已经保存。识别尚未运行。");
            return;
        }
        if (_inputDocumentId is null)
        {
            // The id is stored before the await, so a failed create is retried with the same id on
            // the next save.
            _inputDocumentId = "recognition_" + Guid.NewGuid().ToString("N");
            await client.CreateRecognitionDocumentAsync(
                _inputDocumentId, lease.DrawingIdentity, token);
            if (!Live(id)) return;
        }
        var documentId = _inputDocumentId!;
        RecognitionDocumentDto document;
        // If the host no longer knows the document, it is recreated under the same id and read
        // again.
        try { document = await client.GetRecognitionDocumentAsync(documentId, token); }
        catch (LocalRemoteException error)
            when (error.Code == "recognition.not_found")
        {
            await client.CreateRecognitionDocumentAsync(
                documentId, lease.DrawingIdentity, token);
            document = await client.GetRecognitionDocumentAsync(documentId, token);
        }
        if (!Live(id)) return;
        // Refuses to attach a capture to a task for a different drawing.
        if (document.DrawingIdentity != capture.DrawingIdentity)
            throw new InvalidDataException("采集与任务图纸身份不一致。");
        // ??= keeps the operation id and revision from the first attempt, so a retried upload
        // repeats the same request.
        _saveOperationId ??= "operation_" + Guid.NewGuid().ToString("N");
        var uploadRevision = _uploadRevision ??= document.Revision;
        var operationId = _saveOperationId;
        var artifactId = _uploadArtifactId;
        var progress = new Progress<RecognitionCaptureArtifactStatusDto>(status =>
        {
            // Progress stops updating once the window is replaced or the artifact is saved.
            if (!Live(id) || _input.ArtifactId is not null) return;
            _uploadArtifactId = status.ArtifactId;
            window.ShowStatus(
                $"保存采集工件：{status.ReceivedBytes}/{status.ByteLength} 字节；模型尚未运行。");
        });
        window.ShowStatus("正在保存输入工件；识别尚未运行。");
        RecognitionCaptureArtifactStatusDto? saved = null;
        // A complete earlier upload is reused; upload_missing or any other status falls through to
        // a fresh upload.
        if (artifactId is not null)
        {
            try
            {
                var status = await client.GetRecognitionCaptureArtifactAsync(
                    documentId, artifactId, token);
                if (status.Status == "complete") saved = status;
            }
            catch (LocalRemoteException error)
                when (error.Code == "recognition.upload_missing")
            {
            }
        }
        if (!Live(id)) return;
        saved ??= await client.UploadRecognitionCaptureAsync(
            documentId, uploadRevision, operationId, capture, token, progress);
        if (!Live(id)) return;
        _input.Saved(saved);
        Render(window);
        // A new task gets a local catalog entry with one capture; its count is then replaced by
        // the host's artifact list.
        if (!_tasks.Any(x => x.Document.DocumentId == documentId))
            _tasks.Add(new RecognitionCatalogDocumentDto
            {
                Document = document,
                CreatedAt = DateTimeOffset.UtcNow,
                CaptureCount = 1
            });
        var captures = await client.ListRecognitionCaptureArtifactsAsync(documentId, token);
        if (!Live(id)) return;
        _tasks.First(x => x.Document.DocumentId == documentId).CaptureCount =
            captures.Items.Count;
        window.SetTasks(_tasks, documentId);
        window.SetRegions(captures.Items, saved.ArtifactId);
        window.ShowStatus("输入区域已保存并可重开恢复；现在可以按所选路线开始本地识别。");
    }

    void QueueNative(string action)
    {
        var window = _window;
        if (window is null || _document is null || _lease is null || _dispatch is null) return;
        try
        {
            EnsureCurrent();
            // Every action except capture needs an existing capture, and locating also needs a
            // verified native location.
            if (action != "capture" && _input.Capture is null)
                throw new InvalidOperationException("请先框选或载入区域。");
            if (action is "locate" or "locate_line" &&
                !_input.NativeLocationVerified)
                throw new InvalidOperationException("请先核对当前 CAD，历史采集不能直接定位。");
            if (action == "locate_line" && window.SelectedLine is null)
                throw new InvalidOperationException("请先在主表选择文字行。");
            var capture = _input.Capture!;
            // Example: a capture at 14:30:05 gets a region id of the prefix, 143005, an underscore
            // and the first four hex digits of a new GUID; other actions reuse the capture's id.
            var regionId = action == "capture"
                ? "区域_" + DateTimeOffset.Now.ToString("HHmmss") + "_" + Guid.NewGuid().ToString("N")[..4]
                : capture.RegionId;
            ValidateSourceNativeAction(action, window);
            _pending = new CadRecognitionNativeRequest(
                _document, _lease, action, regionId, capture, _windowId, Guid.NewGuid(),
                window.SelectedLine, window.SourcePositionMode, _sourcePlan,
                _sourcePreview, _sourceGeneration,
                action == "source_split" ? window.SplitTexts : null,
                _input.ArtifactSha256);
            _busy = true;
            window.SetBusy(true);
            // Hidden so the user can work in the drawing; RestoreWindow shows it again.
            window.Hide();
            var pending = _pending;
            var commandWait = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            _commandWait = commandWait;
            // If the callback has not claimed the request within 15 s, the request is dropped and
            // the window restored; the request-id check ignores a tick for a request already
            // replaced.
            commandWait.Tick += (_, _) =>
            {
                commandWait.Stop();
                if (!Live(pending.WindowId) || _pending?.RequestId != pending.RequestId) return;
                _commandWait = null; _pending = null; _busy = false;
                window.SetBusy(false); RestoreWindow();
                window.ShowStatus("CAD 回调尚未执行；请结束当前 CAD 命令后重新操作。");
            };
            commandWait.Start();
            // Only the id is sent; the callback gets the request itself through TryTakeNative.
            _dispatch(pending.RequestId.ToString("N"));
        }
        catch (Exception error)
        {
            // Any validation or dispatch failure returns the window to an idle, visible state.
            _pending = null; _busy = false; window.SetBusy(false); RestoreWindow();
            window.ShowStatus(error.Message);
        }
    }

    /// <summary>
    /// Claims the pending request once, only for a matching id and a live window; stopping the
    /// timer keeps the timeout from firing while CAD is working on it.
    /// </summary>
    public bool TryTakeNative(string requestId, out CadRecognitionNativeRequest request)
    {
        request = _pending!;
        if (request is null || request.RequestId.ToString("N") != requestId || !Live(request.WindowId))
        {
            request = null!;
            return false;
        }
        _pending = null;
        _commandWait?.Stop();
        _commandWait = null;
        return true;
    }

    public void CompleteNative(
        CadRecognitionNativeRequest request,
        CadRecognitionCaptureDto? capture,
        string? error)
    {
        if (!Live(request.WindowId)) return;
        var window = _window!;
        _busy = false;
        window.SetBusy(false);
        RestoreWindow();
        if (error is not null)
        {
            // A failed native step means the capture's location can no longer be trusted for
            // locating.
            _input.InvalidateNativeLocation();
            Render(window);
            window.ShowStatus(error);
            return;
        }
        if (capture is null)
        {
            window.ShowStatus("已取消框选，原输入保留。");
            return;
        }
        try
        {
            EnsureCurrent();
            if (request.Action == "capture")
            {
                _input.Captured(capture);
                ClearReview(window);
                // A new capture starts a fresh upload: the retry state is cleared and a save is
                // queued after this callback returns.
                _inputDocumentId = window.SelectedTask?.Document.DocumentId;
                _saveOperationId = null;
                _uploadArtifactId = null;
                _uploadRevision = null;
                Render(window);
                window.Dispatcher.BeginInvoke(() =>
                {
                    if (Live(request.WindowId)) Request("save");
                });
            }
            else
            {
                // For non-capture actions the capture is compared with current CAD geometry; a
                // mismatch throws and invalidates the location.
                if (!_input.VerifyNativeLocation(capture))
                    throw new InvalidOperationException("当前 CAD 几何已改变；历史工件仍可查看，请重新框选。");
                Render(window);
                window.ShowStatus(request.Action == "locate"
                    ? "已定位选区；没有修改 CAD。"
                    : "已重新核对几何，允许只读定位；识别及生成条件需独立验证。");
            }
        }
        catch (Exception exception)
        {
            _input.InvalidateNativeLocation();
            Render(window);
            window.ShowStatus(exception.Message);
        }
    }

    void EnsureCurrent()
    {
        // Rejects when the window is stale, when the document's name-based path hash no longer
        // matches the lease, or when the registry no longer holds this lease as current.
        if (_stale || _document is null || _lease is null ||
            CadDrawingIdentity.ComputePathHash(_document.Name) != _lease.DrawingIdentity ||
            !CadDocumentControllerRegistry.IsCurrent(
                _lease, _document, _lease.DrawingIdentity))
            throw new InvalidOperationException("CAD 文档上下文已变化。历史仅可查看；请在当前图纸重新打开散线窗口。");
    }

    void DocumentChanged(object sender, DocumentCollectionEventArgs e)
    {
        // Activating any other document invalidates; switching back does not undo it because
        // _stale stays set.
        if (_document is not null && !ReferenceEquals(e.Document, _document)) Invalidate();
    }

    void DocumentClosing(object sender, DocumentCollectionEventArgs e)
    {
        if (ReferenceEquals(e.Document, _document)) Invalidate();
    }

    void Invalidate()
    {
        _shxSnapshotRequested = false;
        _shxInput = null;
        _generateAfterPreparePlan = null;
        ClearSourcePreview();
        _stale = true; _pending = null; _waiting?.Cancel(); _input.InvalidateNativeLocation();
        _commandWait?.Stop(); _commandWait = null;
        if (_window is not null)
        {
            // Busy is kept while _waiting exists, since that async work is still unwinding.
            if (_waiting is null) _busy = false;
            _window.InvalidateCad();
            _window.SetBusy(_busy);
            Render(_window);
            RestoreWindow();
            _window.ShowStatus("图纸已切换或关闭；保留历史预览，拒绝旧结果定位。请在当前图纸重新打开窗口。");
        }
    }

    /// <summary>
    /// True only for the id of the window that is open now.
    /// </summary>
    bool Live(Guid id) => _window is not null && _windowId == id;

    void Render(CadRecognitionInputWindow window)
    {
        try
        {
            window.Render(_input);
            RefreshWorkflow(window);
        }
        catch (Exception error)
        {
            // Render failures are reported without discarding the capture.
            window.ShowStatus("采集已保留，预览未完成：" + error.Message);
        }
    }

    void RestoreWindow()
    {
        if (_window is not null && !_window.IsVisible) _window.Show();
    }

    public void Close()
    {
        StopPreviewLifecycle();
        CancelRecognition();
        var window = _window;
        // _window is nulled before window.Close so the Closed handler sees another window and does
        // not call Close again.
        _window = null;
        _windowId = Guid.NewGuid();
        _waiting?.Cancel();
        _waiting = null;
        _pending = null;
        _busy = false;
        _commandWait?.Stop();
        _commandWait = null;
        Application.DocumentManager.DocumentActivated -= DocumentChanged;
        Application.DocumentManager.DocumentToBeDestroyed -= DocumentClosing;
        _document = null; _lease = null; _client = null; _dispatch = null;
        window?.Close();
    }

    void ResetRecognitionState()
    {
        _pendingRunOperationId = _lastRunOperationId = _runDocumentId = _runningOperationId = null;
        _loadedRun = null; _review = null;
        _pendingSplitParts = null; _pendingSplitLineId = _pendingSplitMapping = null; _pendingSplitContentVersion = 0;
        _shxInput = null; _shxSnapshotRequested = false;
        ResetTextCorrectionState();
    }

    void ClearReview(CadRecognitionInputWindow window)
    {
        _loadedRun = null; _review = null;
        ResetTextCorrectionState();
        ResetSourcePlanState();
        ResetSourcePreviewHistory();
        ResetSourceGenerationState();
        ClearSourceHistory(window);
        window.ClearReview();
        window.ShowSourcePlanState("已更换输入；字划确认与原文计划需重新建立。", null);
    }

    /// <summary>
    /// Status checks come before error codes, and the last line covers anything else, e.g. status
    /// failed with no error code gives that status plus a no-final-state note.
    /// </summary>
    static string LocalRunFailure(RecognitionRunDto run)
    {
        if (run.Status == "running") return "仍在运行，请查询同一操作。";
        if (run.Status == "timed_out") return "本地识别总时限已到；可明确调整时限/选区后建立新运行。";
        if (run.Status == "canceled") return "已取消；已保存输入和历史结果保留。";
        if (run.ErrorCode == "worker_recognition_no_candidates") return "所选路线未得到文字候选，请检查选区、清晰度或明确调整路线。";
        // An SHX failure is an shx_ error code, or a generic worker failure on a run that has an
        // SHX input hash.
        if (run.ErrorCode?.StartsWith("shx_", StringComparison.Ordinal) == true ||
            (run.ShxInputSha256 is not null && run.ErrorCode == "worker_execution_failed"))
            return "SHX 隔离作业未完成，请核对字体/参数和工件诊断；需要时可明确改选 OCR，不会自动切换。";
        return $"{run.Status} · {run.ErrorCode ?? "尚无终态"}";
    }
}
