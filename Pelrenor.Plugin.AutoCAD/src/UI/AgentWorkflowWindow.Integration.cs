/*
 * Keeps a single process-wide agent workflow window and a one-slot writeback queue, both guarded
 * by one lock. ShowOrActivate creates or reuses the window, and the selection and report methods
 * marshal updates onto that window's dispatcher. TryQueueWriteback, TryTakeWriteback and
 * CancelQueuedWriteback pass at most one pending request along. Closing the window, by the user or
 * through CloseCurrent, drops the window reference and any pending request.
 */
using System.Windows;
using System.Windows.Threading;
using Serilog;
using Pelrenor.Plugin.AutoCAD.AgentWorkflow;

namespace Pelrenor.Plugin.AutoCAD.UI;

internal sealed class AgentWorkflowWindowManager
{
    private static readonly ILogger Log = global::Serilog.Log.ForContext<AgentWorkflowWindowManager>();
    /// <summary>
    /// Guards _currentWindow and _pendingWriteback, which callers may touch from outside the
    /// window's dispatcher thread.
    /// </summary>
    private readonly object _sync = new();
    private AgentWorkflowWindow? _currentWindow;
    private AgentWorkflowWritebackRequest? _pendingWriteback;

    public static AgentWorkflowWindowManager Instance { get; } = new();

    private AgentWorkflowWindowManager()
    {
    }

    public bool HasOpenWindow
    {
        get
        {
            lock (_sync)
                return _currentWindow is not null;
        }
    }

    /// <summary>
    /// Reusing a live window only swaps its command dispatcher. A new window is hooked to
    /// OnWindowClosed before Show, so its close is seen. Restoring and activating happen after the
    /// lock is released.
    /// </summary>
    public void ShowOrActivate(Action<string> commandDispatcher)
    {
        AgentWorkflowWindow window;
        lock (_sync)
        {
            if (_currentWindow is { } existing)
            {
                existing.SetCommandDispatcher(commandDispatcher);
                window = existing;
            }
            else
            {
                var created = new AgentWorkflowWindow(commandDispatcher);
                _currentWindow = created;
                created.Closed += OnWindowClosed;
                created.Show();
                Log.Debug("Agent workflow window opened");
                window = created;
            }
        }

        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
    }

    public void ApplySelection(AgentWorkflowCadSelection selection)
    {
        DispatchToWindow(window => window.ApplyCadSelection(selection));
    }

    public void ReportSelectionFailure(string message)
    {
        DispatchToWindow(window => window.ReportSelectionFailure(message));
    }

    /// <summary>
    /// Holds one request at a time. Returns false when no window is open or when an earlier request
    /// has not been taken yet.
    /// </summary>
    public bool TryQueueWriteback(AgentWorkflowWritebackRequest request)
    {
        lock (_sync)
        {
            if (_currentWindow is null || _pendingWriteback is not null)
                return false;
            _pendingWriteback = request;
            return true;
        }
    }

    public bool TryTakeWriteback(out AgentWorkflowWritebackRequest? request)
    {
        lock (_sync)
        {
            request = _pendingWriteback;
            _pendingWriteback = null;
            return request is not null;
        }
    }

    /// <summary>
    /// Clears the slot only when it still holds this same instance, so a newer request queued
    /// meanwhile is kept.
    /// </summary>
    public void CancelQueuedWriteback(AgentWorkflowWritebackRequest request)
    {
        lock (_sync)
        {
            if (ReferenceEquals(_pendingWriteback, request))
                _pendingWriteback = null;
        }
    }

    public void ReportWriteback(AgentWorkflowWritebackReport report)
    {
        DispatchToWindow(window => window.ApplyWritebackReport(report));
    }

    public void CloseCurrent()
    {
        AgentWorkflowWindow? window;
        lock (_sync)
        {
            window = _currentWindow;
            _currentWindow = null;
            _pendingWriteback = null;
        }

        if (window is null)
            return;
        try
        {
            // Detaching first keeps OnWindowClosed from running for a window this method has
            // already forgotten.
            window.Closed -= OnWindowClosed;
            window.CloseForShutdown();
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Failed to close agent workflow window");
        }
    }

    private void DispatchToWindow(Action<AgentWorkflowWindow> action)
    {
        AgentWorkflowWindow? window;
        lock (_sync)
            window = _currentWindow;
        if (window is null)
            return;

        // On the window's own thread the action runs inline; from any other thread it is queued at
        // Background priority without waiting.
        if (window.Dispatcher.CheckAccess())
        {
            action(window);
            return;
        }

        window.Dispatcher.BeginInvoke(DispatcherPriority.Background, () => action(window));
    }

    private void OnWindowClosed(object? sender, EventArgs eventArgs)
    {
        lock (_sync)
        {
            if (_currentWindow is not null)
                _currentWindow.Closed -= OnWindowClosed;
            _currentWindow = null;
            _pendingWriteback = null;
        }

        Log.Debug("Agent workflow window closed");
    }
}
