/*
 * Tracks whether the workspace window is open so that async waits can tell if they still belong to
 * the current opening. Capture stamps each wait with a generation and token, and Close advances
 * the generation and cancels.
 */
using System;
using System.Threading;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

internal sealed class WorkspaceWindowLifetime
{
    private CancellationTokenSource? _waiting;
    private long _generation;

    public void Open()
    {
        // Closing first cancels waits from any earlier opening before a fresh source replaces it.
        Close();
        _waiting = new CancellationTokenSource();
    }

    public WorkspaceWait Capture()
    {
        if (_waiting != null)
        {
            return new WorkspaceWait(_generation, _waiting.Token);
        }

        throw new InvalidOperationException("工作区窗口已关闭。");
    }

    public bool IsCurrent(WorkspaceWait wait)
    {
        if (_waiting != null && wait.Generation == _generation)
        {
            return !wait.CancellationToken.IsCancellationRequested;
        }

        return false;
    }

    public void Close()
    {
        // Advancing the generation keeps old waits stale even after a later Open creates a live
        // source.
        _generation++;
        _waiting?.Cancel();
        _waiting?.Dispose();
        _waiting = null;
    }
}

internal sealed record WorkspaceWait(long Generation, CancellationToken CancellationToken);
