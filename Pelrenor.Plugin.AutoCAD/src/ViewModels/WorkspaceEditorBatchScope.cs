/*
 * Picks the translation units an editor pass works on. An explicit batch number is handed to
 * ExtractionBatchScope. Otherwise the scope is the units tied to any batch whose mode is window
 * selection, then all units that carry batch numbers, and finally every unit.
 */
using Pelrenor.Core.Sessions;

namespace Pelrenor.Plugin.AutoCAD.ViewModels;

internal static class WorkspaceEditorBatchScope
{
    private const string WindowSelectionMode = "window_selection";

    public static bool HasWindowSelectionBatches(TranslationSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        return session.ExtractionBatches is { Count: > 0 }
            && session.ExtractionBatches.Any(batch => string.Equals(batch.Mode, WindowSelectionMode, StringComparison.OrdinalIgnoreCase));
    }

    public static IReadOnlyList<TranslationUnit> Select(TranslationSession session, int? batchNumber)
    {
        ArgumentNullException.ThrowIfNull(session);

        if (batchNumber is not null)
        {
            return ExtractionBatchScope.Select(session, batchNumber);
        }

        // These are the batch numbers of window-selection batches, with the mode compared
        // case-insensitively; a null batch list gives an empty set, which skips this tier.
        var windowSelectionBatches = new HashSet<int>((session.ExtractionBatches ?? [])
            .Where(batch => string.Equals(batch.Mode, WindowSelectionMode, StringComparison.OrdinalIgnoreCase))
            .Select(batch => batch.Batch));
        if (windowSelectionBatches.Count > 0)
        {
            return session.Units
                .Where(unit => unit.ExtractionBatches is { Length: > 0 } &&
                    unit.ExtractionBatches.Any(windowSelectionBatches.Contains))
                .ToArray();
        }

        var tracked = session.Units
            .Where(unit => unit.ExtractionBatches is { Length: > 0 })
            .ToArray();
        // When no unit carries batch numbers, every unit is returned, so the scope is empty only
        // for a session that has no units.
        return tracked.Length > 0
            ? tracked
            : [.. session.Units];
    }
}
