/*
 * Process-wide singleton that hands save requests from a submitter to a consumer. It keeps at most
 * one pending request per document key, and keys match without regard to case. TrySubmit queues a
 * request, TryTake removes and returns it, Cancel drops it, and Complete raises SaveCompleted with
 * the outcome.
 */
using System;
using System.Collections.Concurrent;

namespace Pelrenor.Plugin.AutoCAD.TranslationEditing;

/// <summary>按当前 AutoCAD DocumentKey 交接待保存请求，防止多文档互相覆盖。</summary>
internal sealed class TranslationEditCoordinator
{
    public static TranslationEditCoordinator Instance { get; } = new();

    private readonly ConcurrentDictionary<string, TranslationEditSaveRequest> _pending =
        new(StringComparer.OrdinalIgnoreCase);

    private TranslationEditCoordinator()
    {
    }

    public event EventHandler<TranslationEditSaveCompletedEventArgs>? SaveCompleted;

    public bool TrySubmit(TranslationEditSaveRequest request)
    {
        // A second request for a key that is still pending is refused, and the first one is kept.
        return _pending.TryAdd(request.DocumentKey, request);
    }

    public bool TryTake(string documentKey, out TranslationEditSaveRequest? request)
    {
        return _pending.TryRemove(documentKey, out request);
    }

    public void Cancel(string documentKey)
    {
        _pending.TryRemove(documentKey, out _);
    }

    public void Complete(TranslationEditSaveResult result)
    {
        SaveCompleted?.Invoke(this, new TranslationEditSaveCompletedEventArgs(result));
    }
}
