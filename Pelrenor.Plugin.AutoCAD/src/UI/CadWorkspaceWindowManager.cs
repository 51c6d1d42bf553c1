/*
 * Keeps at most one workspace window: Show validates its arguments, closes any previous window,
 * opens the shared lifetime and hooks document events. The window's three callbacks go through
 * Queue, which stores a request tagged with the current session and dispatches an AutoCAD command
 * by name. That command later calls the matching TryTake method, which returns the request and
 * clears it. CloseCurrent, the window's Closed event and a switch away from or closing of the
 * drawing all end in Reset.
 */
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Serilog;
using Pelrenor.Client.Local;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;

namespace Pelrenor.Plugin.AutoCAD.UI;

/// <summary>
/// Holds the one translation workspace window and the take-once requests it hands to AutoCAD
/// commands: rebuild (TW_WORKSPACE), layout preview (TW_INTERNAL_WORKSPACE_LAYOUT) and locate
/// (TW_INTERNAL_WORKSPACE_LOCATE). The window closes when its drawing is switched away or closed.
/// </summary>
internal sealed class CadWorkspaceWindowManager
{
    private static readonly ILogger Log = Serilog.Log.ForContext<CadWorkspaceWindowManager>();
    /// <summary>
    /// Shared by every window this manager opens: Show opens it, Reset closes it, and waits
    /// captured by an older window then stop being current.
    /// </summary>
    private readonly WorkspaceWindowLifetime _lifetime = new();
    private CadWorkspaceWindow? _window;
    private CadWorkspaceSession? _session;
    private Action<string>? _commandDispatcher;
    /// <summary>
    /// Pending requests are set by Queue and cleared by the matching TryTake, a failed dispatch or
    /// Reset.
    /// </summary>
    private CadWorkspaceSession? _pendingRebuild;
    private CadWorkspaceLayoutRequest? _pendingLayout;
    private CadWorkspaceSession? _pendingLocateSession;
    private string? _pendingLocateHandle;

    private CadWorkspaceWindowManager()
    {
    }

    public static CadWorkspaceWindowManager Instance { get; } = new();

    public void Show(
        CadWorkspaceSession session,
        LocalClient client,
        string sourceLanguage,
        string targetLanguage,
        string domain,
        string targetLayer,
        Func<bool> isCurrent,
        Func<bool> sourceIsCurrent,
        Action<string> commandDispatcher)
    {
        // Arguments are checked before CloseCurrent, so an invalid call leaves the existing window
        // open.
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(isCurrent);
        ArgumentNullException.ThrowIfNull(sourceIsCurrent);
        ArgumentNullException.ThrowIfNull(commandDispatcher);
        // The previous window's lifetime is closed through Reset before Open starts the new one.
        CloseCurrent();
        _lifetime.Open();
        var window = new CadWorkspaceWindow(
            session,
            client,
            new CadWorkspaceLanguages(sourceLanguage, targetLanguage, domain, targetLayer),
            isCurrent,
            sourceIsCurrent,
            _lifetime,
            QueueRebuild,
            QueueLayoutRequest,
            QueueLocate);
        // _window is set before the document events are hooked, so Reset's guard on _window
        // matches whether they are hooked.
        _window = window;
        _session = session;
        _commandDispatcher = commandDispatcher;
        window.Closed += OnWindowClosed;
        Application.DocumentManager.DocumentActivated += DocumentChanged;
        Application.DocumentManager.DocumentToBeDestroyed += DocumentClosing;
        try
        {
            Application.ShowModelessWindow(window);
            Log.Information(
                "CAD workspace window opened: WorkspaceId={WorkspaceId}, Revision={Revision}, Units={Units}",
                session.WorkspaceId,
                session.Projection.Revision,
                session.ExplicitUnitIds.Count);
        }
        catch
        {
            // If showing fails, everything set up above is undone before the exception is
            // rethrown.
            CloseCurrent();
            throw;
        }
    }

    /// <summary>Take-once: the rebuild scope queued by the window for the next TW_WORKSPACE.</summary>
    public bool TryTakeRebuild(out CadWorkspaceSession? session)
    {
        // Take-once: a second call without a new queue returns false and null.
        session = _pendingRebuild;
        _pendingRebuild = null;
        return session is not null;
    }

    public bool TryTakeLayoutRequest(out CadWorkspaceLayoutRequest? request)
    {
        request = _pendingLayout;
        _pendingLayout = null;
        return request is not null;
    }

    public bool TryTakeLocate(out CadWorkspaceSession? session, out string handle)
    {
        session = _pendingLocateSession;
        // With nothing pending, the handle is an empty string and the result is false.
        handle = _pendingLocateHandle ?? string.Empty;
        _pendingLocateSession = null;
        _pendingLocateHandle = null;
        return session is not null;
    }

    /// <summary>Marshalled to the window's dispatcher; the window stays open for another try.</summary>
    public void ReportLayoutPreviewFailure(string message)
    {
        // The field is copied once so a concurrent Reset cannot null it between check and use. The
        // call is marshalled at Background priority when the caller is off the window's thread.
        var window = _window;
        if (window is null) return;
        if (window.Dispatcher.CheckAccess()) window.ReportLayoutPreviewFailure(message);
        else window.Dispatcher.BeginInvoke(new Action(() => window.ReportLayoutPreviewFailure(message)), DispatcherPriority.Background);
    }

    /// <summary>
    /// Fields and pending requests are cleared and in-flight waits cancelled before the window is
    /// closed; the Closed handler is detached so teardown runs once.
    /// </summary>
    public void CloseCurrent()
    {
        var window = _window;
        // The Closed handler is detached first so that Close below does not run Reset a second
        // time.
        if (window is not null) window.Closed -= OnWindowClosed;
        Reset();
        try
        {
            // Close is called only on a visible window, and a failure to close is logged rather
            // than thrown.
            if (window?.IsVisible == true) window.Close();
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Failed to close CAD workspace window");
        }
    }

    private void Reset()
    {
        if (_window is not null)
        {
            Application.DocumentManager.DocumentActivated -= DocumentChanged;
            Application.DocumentManager.DocumentToBeDestroyed -= DocumentClosing;
        }
        _lifetime.Close();
        _window = null;
        _session = null;
        _commandDispatcher = null;
        _pendingRebuild = null;
        _pendingLayout = null;
        _pendingLocateSession = null;
        _pendingLocateHandle = null;
    }

    private string? QueueRebuild() =>
        Queue("TW_WORKSPACE", session => _pendingRebuild = session, () => _pendingRebuild = null);

    private string? QueueLayoutRequest(CadWorkspaceLayoutRequest request)
    {
        // Only one layout request may wait at a time; the window shows this message instead of
        // queuing a second.
        if (_pendingLayout is not null) return "已有版面 preview 请求正在处理。";
        return Queue("TW_INTERNAL_WORKSPACE_LAYOUT", _ => _pendingLayout = request, () => _pendingLayout = null);
    }

    private string? QueueLocate(string handle) =>
        Queue(
            "TW_INTERNAL_WORKSPACE_LOCATE",
            session =>
            {
                _pendingLocateSession = session;
                _pendingLocateHandle = handle;
            },
            () =>
            {
                _pendingLocateSession = null;
                _pendingLocateHandle = null;
            });

    /// <summary>
    /// Stores the request, then queues the command that takes it. Returns null when queued, else a
    /// message; a failed dispatch drops the request so a later command cannot pick it up.
    /// </summary>
    private string? Queue(string command, Action<CadWorkspaceSession> store, Action drop)
    {
        // Queue is refused once Reset has run, for example after the window was closed.
        if (_session is null || _commandDispatcher is null) return "工作区窗口已失效，请重新运行命令。";
        // The request is stored before dispatch so it is in place whenever the command runs.
        store(_session);
        try
        {
            _commandDispatcher(command);
            return null;
        }
        catch (Exception exception)
        {
            drop();
            return "无法进入 AutoCAD 命令：" + exception.Message;
        }
    }

    private void DocumentChanged(object sender, DocumentCollectionEventArgs e)
    {
        // Activating any other document closes the workspace window.
        if (_session is not null && !ReferenceEquals(e.Document, _session.Document)) CloseCurrent();
    }

    private void DocumentClosing(object sender, DocumentCollectionEventArgs e)
    {
        // Only destruction of the workspace's own document closes it.
        if (_session is not null && ReferenceEquals(e.Document, _session.Document)) CloseCurrent();
    }

    private void OnWindowClosed(object? sender, EventArgs eventArgs)
    {
        // Runs when the user closes the window; Reset then unhooks events and drops pending
        // requests.
        if (_window is not null) _window.Closed -= OnWindowClosed;
        Reset();
    }
}
