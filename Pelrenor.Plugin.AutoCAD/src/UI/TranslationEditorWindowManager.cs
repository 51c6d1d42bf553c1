/*
 * Keeps at most one translation editor window registered for the whole process, tracked by a
 * single shared instance. Register closes any earlier window before storing the new one and its
 * document key. The manager stops tracking a window either when CloseCurrent closes it or when the
 * window raises Closed on its own.
 */
using System;

namespace Pelrenor.Plugin.AutoCAD.UI;

internal sealed class TranslationEditorWindowManager
{
    private static readonly Serilog.ILogger Log =
        Serilog.Log.ForContext<TranslationEditorWindowManager>();

    private WorkspaceEditorWindow? _currentWindow;
    private string? _documentKey;

    public static TranslationEditorWindowManager Instance { get; } = new();

    private TranslationEditorWindowManager()
    {
    }

    public void Register(WorkspaceEditorWindow window, string documentKey)
    {
        // Closing the earlier window first is what keeps the count at one, even when the same
        // document key is registered again.
        CloseCurrent();

        _currentWindow = window;
        _documentKey = documentKey;
        window.Closed += OnWindowClosed;
        Log.Debug("Translation editor registered for {DocumentKey}", documentKey);
    }

    public void CloseCurrent()
    {
        if (_currentWindow is null)
        {
            return;
        }

        try
        {
            // The handler is detached before the window is closed, so a Closed event raised during
            // the close does not reach OnWindowClosed.
            _currentWindow.Closed -= OnWindowClosed;
            _currentWindow.CloseForDocumentChange();
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Failed to close translation editor for {DocumentKey}", _documentKey);
        }
        finally
        {
            // The fields are cleared even if closing throws, so a failed close never leaves a
            // stale window tracked.
            _currentWindow = null;
            _documentKey = null;
        }
    }

    private void OnWindowClosed(object? sender, EventArgs eventArgs)
    {
        if (_currentWindow is not null)
        {
            _currentWindow.Closed -= OnWindowClosed;
        }

        _currentWindow = null;
        _documentKey = null;
    }
}
