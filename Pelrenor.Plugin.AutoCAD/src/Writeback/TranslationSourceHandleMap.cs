using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Pelrenor.Plugin.AutoCAD.Writeback;

/// <summary>
/// Maps grouped source entity handles to committed translation objects for follow-up style logic.
/// </summary>
internal static class TranslationSourceHandleMap
{
    /// <summary>
    /// Every source handle of a translated group points at the same committed target, so style
    /// logic can find it from any member handle. Duplicates overwrite earlier entries.
    /// </summary>
    internal static void SetCommittedTarget<TValue>(
        IDictionary<string, TValue> map,
        string? primarySourceHandle,
        string? sourceHandles,
        TValue committedTarget)
    {
        Throw.IfNull(map);

        // Reuses TranslationMeta so handles are split the same way as elsewhere.
        var meta = new TranslationMeta
        {
            SourceHandle = primarySourceHandle,
            SourceHandles = sourceHandles
        };

        foreach (var handle in meta.GetSourceHandles())
        {
            map[handle] = committedTarget;
        }
    }
}
