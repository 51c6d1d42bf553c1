/*
 * Outcome of one save for a document: per-unit results plus a session sync count and message. The
 * coordinator wraps it in event args when it raises SaveCompleted.
 */
using System.Collections.Generic;
using System.Linq;

namespace Pelrenor.Plugin.AutoCAD.TranslationEditing;

/// <summary>添加命令保存请求后立即返回；保存回执由主线程完成后异步通知。</summary>
internal sealed record TranslationEditSaveResult(
    string DocumentKey,
    IReadOnlyList<TranslationEditUnitResult> Units,
    int SynchronizedSessionUnits,
    string SessionSyncMessage)
{
    /// <summary>
    /// Both counts are recomputed on each access; three units with one failure give 2 saved and 1
    /// failed.
    /// </summary>
    public int SavedCount => Units.Count(unit => unit.Success);
    public int FailedCount => Units.Count(unit => !unit.Success);
}

internal sealed class TranslationEditSaveCompletedEventArgs : System.EventArgs
{
    public TranslationEditSaveCompletedEventArgs(TranslationEditSaveResult result)
    {
        Result = result;
    }

    public TranslationEditSaveResult Result { get; }
}
