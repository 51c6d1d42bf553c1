/*
 * Keeps at most one modeless layout review window open, together with its transient drawing
 * preview, session, model and command dispatcher. Show validates the drawing's stored workspace
 * binding, builds the model and preview, and draws the first preview. The window's callbacks do
 * not touch the drawing themselves: they set a pending flag or request and send an internal
 * command name through the dispatcher. That pending work is later taken through
 * TryTakePreviewRefresh, ExecutePreviewRefresh and TryTakeWriteback, and results are passed back
 * on the window's dispatcher thread. Unregistered writeback receipts are kept per workspace id
 * across windows and block further writebacks until RetryReceiptAsync records them.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Serilog;
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;

namespace Pelrenor.Plugin.AutoCAD.UI;

internal sealed class CadLayoutReviewWindowManager
{
    private static readonly ILogger Log = Serilog.Log.ForContext<CadLayoutReviewWindowManager>();
    private CadLayoutReviewWindow? _window;
    private CadTransientLayoutPreview? _preview;
    private CadLayoutReviewSession? _session;
    private CadLayoutReviewModel? _model;
    /// <summary>
    /// At most one writeback request waits at a time. QueueWriteback sets it and TryTakeWriteback
    /// consumes it.
    /// </summary>
    private CadLayoutReviewWritebackRequest? _pendingWriteback;
    /// <summary>
    /// While true, further QueuePreviewRefresh calls return at once, so repeated edits dispatch
    /// only one refresh command.
    /// </summary>
    private bool _previewRefreshPending;
    private Action<string>? _commandDispatcher;
    /// <summary>
    /// Keyed by workspace id with ordinal comparison. Neither CloseCurrent nor OnWindowClosed
    /// clears it, so a receipt outlives its window.
    /// </summary>
    private readonly Dictionary<string, PendingCadWritebackReceipt> _pendingReceipts = new(StringComparer.Ordinal);

    private CadLayoutReviewWindowManager()
    {
    }

    public static CadLayoutReviewWindowManager Instance { get; } = new();

    public bool HasOpenWindow => _window is not null;

    public void Show(CadLayoutReviewSession session, Action<string> commandDispatcher)
    {
        if (session is null) throw new ArgumentNullException(nameof(session));
        if (commandDispatcher is null) throw new ArgumentNullException(nameof(commandDispatcher));
        // Any earlier window is torn down before validation, so a Show that throws leaves no
        // review open.
        CloseCurrent();
        ValidatePersistedBinding(session);
        var model = new CadLayoutReviewModel(
            session.Layout.Candidates,
            session.Layout.Probe.EvaluationRequest,
            session.Layout.Decision,
            session.Projection);
        // Thrown before any preview or window exists, so nothing needs cleanup.
        if (model.Items.Count == 0) throw new InvalidOperationException("当前范围没有可供用户采用的安全版面候选。");
        var preview = new CadTransientLayoutPreview(session.Document, session.Lease);
        var window = new CadLayoutReviewWindow(
            model,
            QueuePreviewRefresh,
            QueueWriteback,
            () => RetryReceiptAsync(session.WorkspaceId));
        // Fields are set before the window is shown so its callbacks find live state. The catch
        // below clears them again through CloseCurrent.
        _session = session;
        _model = model;
        _preview = preview;
        _window = window;
        _commandDispatcher = commandDispatcher;
        window.Closed += OnWindowClosed;
        try
        {
            Application.ShowModelessWindow(window);
            var error = RefreshPreviewNow();
            if (error is not null) window.ReportPreviewFailure(error);
            // A receipt kept from an earlier window for the same workspace is reported at once and
            // flagged for retry.
            if (_pendingReceipts.TryGetValue(session.WorkspaceId, out var pending))
            {
                window.ReportWriteback(CadLayoutReviewWritebackReport.FromReceipt(
                    pending.Receipt,
                    true,
                    "该工作区有已执行但待登记的回执，请先重试登记。"));
            }
            // PreviewReady is logged as the total item count, not the included count.
            Log.Information(
                "CAD layout review opened: WorkspaceId={WorkspaceId}, Revision={Revision}, ProjectionUnits={ProjectionUnits}, PreviewReady={PreviewReady}, Blocked={Blocked}",
                session.WorkspaceId,
                session.Revision,
                session.Projection.Units.Count,
                model.Items.Count,
                model.BlockedCount);
        }
        catch
        {
            CloseCurrent();
            throw;
        }
    }

    /// <summary>
    /// Take-once: the stored request is cleared, so a second call returns false until
    /// QueueWriteback runs again.
    /// </summary>
    public bool TryTakeWriteback(out CadLayoutReviewWritebackRequest? request)
    {
        request = _pendingWriteback;
        _pendingWriteback = null;
        return request is not null;
    }

    public bool TryTakePreviewRefresh()
    {
        if (!_previewRefreshPending) return false;
        _previewRefreshPending = false;
        return true;
    }

    /// <summary>
    /// The refresh runs on the calling thread. Only the result notice moves to the window's
    /// dispatcher, at Background priority, when called from another thread.
    /// </summary>
    public void ExecutePreviewRefresh()
    {
        var error = RefreshPreviewNow();
        var window = _window;
        // With no window, RefreshPreviewNow has already returned its closed message without
        // drawing, so there is nothing to report.
        if (window == null) return;
        if (window.Dispatcher.CheckAccess()) ApplyPreviewRefreshNotification();
        else window.Dispatcher.BeginInvoke(new Action(ApplyPreviewRefreshNotification), DispatcherPriority.Background);
        void ApplyPreviewRefreshNotification()
        {
            if (error is null) window.ReportPreviewRefreshed();
            else window.ReportPreviewFailure(error);
        }
    }

    public void ReportWriteback(CadLayoutReviewWritebackReport report)
    {
        var window = _window;
        if (window is null) return;
        if (window.Dispatcher.CheckAccess()) window.ReportWriteback(report);
        else window.Dispatcher.BeginInvoke(new Action(() => window.ReportWriteback(report)), DispatcherPriority.Background);
    }


    /// <summary>
    /// A second receipt for the same workspace replaces the first, so each workspace keeps one.
    /// </summary>
    public void RetainReceipt(PendingCadWritebackReceipt pending)
    {
        _pendingReceipts[pending.WorkspaceId] = pending;
    }

    /// <summary>
    /// Removing an id that is not present does nothing.
    /// </summary>
    public void CompleteReceiptRegistration(string workspaceId)
    {
        _pendingReceipts.Remove(workspaceId);
    }

    /// <summary>
    /// Clears a receipt the LocalHost has recorded, then moves the drawing's workspace binding to the
    /// recorded revision. A failed advance is logged; it leaves the recorded receipt registered.
    /// </summary>
    public void CompleteReceiptRegistration(PendingCadWritebackReceipt pending, long recordedRevision)
    {
        CompleteReceiptRegistration(pending.WorkspaceId);
        try
        {
            WorkspaceBindingStore.Advance(pending.Session.Document, pending.Session.Lease, pending.Session.Binding, recordedRevision);
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "CAD receipt recorded; the drawing's workspace binding did not advance");
        }
    }

    public bool HasPendingReceipt(string workspaceId)
    {
        return _pendingReceipts.ContainsKey(workspaceId);
    }

    /// <summary>
    /// Asks the local host for the current operations of the plan's unit ids, only to learn the
    /// workspace revision. It then records the receipt against that revision under the receipt's
    /// own operation id. Success removes the receipt and advances the binding. Any failure,
    /// including in the query, keeps the receipt and returns a report flagged for retry.
    /// </summary>
    public async Task<CadLayoutReviewWritebackReport> RetryReceiptAsync(string workspaceId)
    {
        if (!_pendingReceipts.TryGetValue(workspaceId, out var pending))
        {
            throw new InvalidOperationException("没有保留的原始回执可供登记。");
        }

        try
        {
            // A new client is created on each retry, with no cancellation.
            var client = LocalClientFactory.CreateForCurrentUser(typeof(CadLayoutReviewWindowManager).Assembly, null);
            var operations = await client.GetCadWritebackOperationsAsync(
                "cad-receipt-query-" + Guid.NewGuid().ToString("N"),
                pending.WorkspaceId,
                new GetCadWritebackOperationsRequestDto
                {
                    ExplicitUnitIds = pending.Plan.Items.Select(static item => item.UnitId).ToList()
                },
                CancellationToken.None);
            var recorded = await client.RecordCadWritebackReceiptAsync(
                pending.Receipt.OperationId,
                pending.WorkspaceId,
                operations.Revision,
                pending.Receipt,
                CancellationToken.None);
            CompleteReceiptRegistration(pending, recorded.Revision);
            return CadLayoutReviewWritebackReport.FromReceipt(pending.Receipt, false, "原回执已登记。");
        }
        catch (Exception exception)
        {
            return CadLayoutReviewWritebackReport.FromReceipt(
                pending.Receipt,
                true,
                "回执仍待登记：" + exception.Message);
        }
    }
    /// <summary>
    /// Fields are cleared before any cleanup runs. Unsubscribing first stops Closed from running
    /// OnWindowClosed when Close fires. Each failing step is logged instead of thrown, so the
    /// window is still closed if preview disposal fails.
    /// </summary>
    public void CloseCurrent()
    {
        var window = _window;
        var preview = _preview;
        _window = null;
        _preview = null;
        _session = null;
        _model = null;
        _pendingWriteback = null;
        _previewRefreshPending = false;
        _commandDispatcher = null;
        if (window is not null) window.Closed -= OnWindowClosed;
        try { preview?.Dispose(); }
        catch (Exception exception) { Log.Warning(exception, "Failed to clear CAD layout transient preview"); }
        try
        {
            if (window?.IsVisible == true) window.Close();
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Failed to close CAD layout review window");
        }
    }

    /// <summary>
    /// Returns null on success, otherwise a message for the window. If 3 candidates are included
    /// but Show reports 2 drawn entities, a mismatch message is returned.
    /// </summary>
    private string? RefreshPreviewNow()
    {
        if (_preview is null || _model is null || _session is null) return "版面 review 已关闭。";
        try
        {
            // When the source facts have changed, the old preview is removed rather than left
            // showing stale geometry.
            if (!_session.SourceIsCurrent())
            {
                _preview.Clear();
                return "当前 CAD 事实已变化，请重新打开工作区并生成 preview。";
            }
            var count = _preview.Show(_model.GetPreviewChoices());
            return count == _model.IncludedCount ? null : "图上 preview 数量与已采用候选不一致。";
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "CAD layout transient preview refresh failed");
            return "无法刷新图上 preview：" + exception.Message;
        }
    }

    /// <summary>
    /// Throws when the review has been torn down. The flag is set before dispatching and reset if
    /// dispatch throws, so a later request can try again.
    /// </summary>
    private void QueuePreviewRefresh()
    {
        if (_previewRefreshPending) return;
        if (_window is null || _model is null || _preview is null || _commandDispatcher is null)
        {
            throw new InvalidOperationException("版面 review 已失效，请重新运行命令。");
        }
        _previewRefreshPending = true;
        _window.ReportPreviewPending();
        try
        {
            _commandDispatcher("TW_INTERNAL_LAYOUT_PREVIEW_REFRESH");
        }
        catch
        {
            _previewRefreshPending = false;
            throw;
        }
    }

    /// <summary>
    /// Reads the binding stored in the drawing database and resolves it against a hash of the
    /// document path. The stored workspace id, drawing identity and last known revision must
    /// exactly match the session's binding, otherwise the session's projection is treated as out of
    /// date.
    /// </summary>
    private static void ValidatePersistedBinding(CadLayoutReviewSession session)
    {
        var fileIdentity = CadDrawingIdentity.ComputePathHash(session.Document.Name);
        // The transaction is only read through and is disposed at method exit without a commit.
        using var transaction = session.Document.Database.TransactionManager.StartTransaction();
        WorkspaceBinding? persisted;
        // Corrupt stored binding data is rethrown as InvalidOperationException so callers see one
        // exception type.
        try { persisted = WorkspaceBindingStore.Read(session.Document.Database, transaction); }
        catch (InvalidDataException exception)
        {
            throw new InvalidOperationException("当前图纸的 当前工作区 绑定已损坏，请重新生成工作区。", exception);
        }
        var resolution = WorkspaceBindingResolver.Resolve(persisted, fileIdentity);
        if (resolution == WorkspaceBindingState.Unbound)
            throw new InvalidOperationException("当前图纸没有 当前工作区 绑定，请先生成工作区。");
        if (resolution == WorkspaceBindingState.BoundToOtherDrawing)
            throw new InvalidOperationException("当前图纸的 当前工作区 绑定属于另一张图纸，未自动继承。");
        // Unbound and BoundToOtherDrawing were handled above, so persisted is expected to be
        // non-null here.
        if (!string.Equals(persisted!.WorkspaceId, session.Binding.WorkspaceId, StringComparison.Ordinal) ||
            !string.Equals(persisted.DrawingIdentity, session.Binding.DrawingIdentity, StringComparison.Ordinal) ||
            persisted.LastKnownRevision != session.Binding.LastKnownRevision)
        {
            throw new InvalidOperationException("当前图纸的 workspace 绑定与本次 projection 不一致，请重新生成 preview。");
        }
    }

    /// <summary>
    /// Returns null once the writeback command has been dispatched, otherwise a message for the
    /// window. The guards run in order: only one pending request, live review state, no
    /// unregistered receipt for the workspace, and the same active drawing and lease.
    /// </summary>
    private string? QueueWriteback()
    {
        if (_pendingWriteback is not null) return "已有写回请求正在处理。";
        if (_session is null || _model is null || _preview is null || _commandDispatcher is null)
            return "版面 review 已失效，请重新运行命令。";
        if (_pendingReceipts.ContainsKey(_session.WorkspaceId))
        {
            return "该工作区有待登记回执，请先登记原事实，不能重复执行 CAD 写回。";
        }
        var fileIdentity = CadDrawingIdentity.ComputePathHash(_session.Document.Name);
        if (!CadDocumentControllerRegistry.IsCurrent(_session.Lease, _session.Document, fileIdentity))
            return "活动图纸已经切换，请重新生成 preview。";

        // One id links the plan scope name and the writeback request name.
        var operationId = Guid.NewGuid().ToString("N");
        BuildCadWritebackPlanRequestDto request;
        try
        {
            request = _model.CreatePlanRequest(
                "cad-review-writeback-scope-" + operationId,
                _session.TargetLanguage,
                _session.TargetLayer);
            // The preview is cleared only after the plan request has been built, so a failing
            // CreatePlanRequest leaves the preview in place.
            _preview.Clear();
        }
        catch (Exception exception)
        {
            return exception.Message;
        }

        // Stored before dispatch so that TryTakeWriteback can find it.
        _pendingWriteback = new CadLayoutReviewWritebackRequest(
            _session,
            "cad-review-writeback-" + operationId,
            request);
        try
        {
            _commandDispatcher("TW_INTERNAL_LAYOUT_WRITEBACK");
            return null;
        }
        catch (Exception exception)
        {
            // The request is dropped and a preview redraw is queued because the preview was
            // already cleared. If that redraw cannot be queued either, the message reports both
            // failures.
            _pendingWriteback = null;
            try
            {
                QueuePreviewRefresh();
            }
            catch (Exception restoreException)
            {
                return "无法进入 AutoCAD 写回命令，且 preview 恢复失败：" + restoreException.Message;
            }
            return "无法进入 AutoCAD 写回命令：" + exception.Message;
        }
    }

    /// <summary>
    /// Runs when the window closes by itself. It does the same state reset and preview disposal as
    /// CloseCurrent but does not close the window, and retained receipts stay.
    /// </summary>
    private void OnWindowClosed(object? sender, EventArgs eventArgs)
    {
        if (_window is not null) _window.Closed -= OnWindowClosed;
        var preview = _preview;
        _window = null;
        _preview = null;
        _session = null;
        _model = null;
        _pendingWriteback = null;
        _previewRefreshPending = false;
        _commandDispatcher = null;
        try { preview?.Dispose(); }
        catch (Exception exception) { Log.Warning(exception, "Failed to clear CAD layout preview after window close"); }
    }
}
