/*
 * Rebuilds a session's target texts in two passes. ApplyCadBaseline clears every unit, then
 * refills only those whose entity handle has a stored, non-blank translation. RestoreTwCandidates
 * then fills in-scope units that are still empty from a dictionary that CaptureTwCandidates built
 * earlier. The capture must run before the baseline pass, because that pass blanks every unmatched
 * target. Each pass reports how many units it filled through an out count.
 */
using Pelrenor.Core.Sessions;
using Pelrenor.Core.Translation;

namespace Pelrenor.Plugin.AutoCAD.ViewModels;

internal static class WorkspaceEditorSessionBaseline
{
    public static Dictionary<string, TranslationUnit> CaptureTwCandidates(TranslationSession session)
    {
        // ToDictionary throws on a duplicate UnitId, and keys compare ordinally, so ids that
        // differ only in case stay as separate entries.
        return session.Units
            .Where(unit => !string.IsNullOrWhiteSpace(unit.TargetText))
            .ToDictionary(unit => unit.UnitId, StringComparer.Ordinal);
    }

    public static TranslationSession ApplyCadBaseline(
        TranslationSession session,
        IReadOnlyDictionary<string, ExistingTranslationSnapshot> cadTranslations,
        out int restoredFromCad)
    {
        var restored = 0;
        var units = session.Units.Select(unit =>
        {
            var handle = unit.SourceEntity.ObjectHandle;
            if (!string.IsNullOrWhiteSpace(handle)
                && cadTranslations.TryGetValue(handle, out var stored)
                && !string.IsNullOrWhiteSpace(stored.TargetText))
            {
                restored++;
                var restoredUnit = unit with
                {
                    TargetText = stored.TargetText,
                    Status = TranslationUnitStatus.Translated,
                    TranslationSource = "xrecord",
                    Confidence = null,
                    TargetSourceFingerprint = stored.TargetSourceFingerprint
                };
                // When HasStaleTarget judges the restored target stale against its stored
                // fingerprint, the unit becomes NeedsReview instead of Translated.
                return TranslationResultSafety.HasStaleTarget(restoredUnit)
                    ? restoredUnit with { Status = TranslationUnitStatus.NeedsReview }
                    : restoredUnit;
            }
            // Units with no usable stored translation are fully reset, so no earlier target
            // survives this pass.
            return unit with
            {
                TargetText = string.Empty,
                Status = TranslationUnitStatus.Extracted,
                TranslationSource = string.Empty,
                Confidence = null,
                TargetSourceFingerprint = string.Empty
            };
        }).ToArray();
        restoredFromCad = restored;
        return session with { Units = units };
    }

    public static TranslationSession RestoreTwCandidates(
        TranslationSession session,
        IReadOnlyDictionary<string, TranslationUnit> candidates,
        ISet<string> scopeUnitIds,
        out int restoredCount)
    {
        var restored = 0;
        var units = session.Units.Select(unit =>
        {
            // Only in-scope units with a blank target and a non-blank candidate are filled, so a
            // target restored from CAD is never overwritten.
            if (!scopeUnitIds.Contains(unit.UnitId)
                || !string.IsNullOrWhiteSpace(unit.TargetText)
                || !candidates.TryGetValue(unit.UnitId, out var candidate)
                || string.IsNullOrWhiteSpace(candidate.TargetText))
            {
                return unit;
            }

            restored++;
            return TranslationResultSafety.MarkTargetCurrent(unit with
            {
                TargetText = candidate.TargetText,
                Status = TranslationUnitStatus.NeedsReview,
                TranslationSource = "tw_history",
                Confidence = candidate.Confidence
            });
        }).ToArray();

        restoredCount = restored;
        // When nothing is restored, the original session instance is returned as it was.
        return restored == 0 ? session : session with { Units = units };
    }
}
