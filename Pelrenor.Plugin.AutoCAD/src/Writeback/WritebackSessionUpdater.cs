using Pelrenor.Core.Sessions;
using Pelrenor.Core.Translation;

namespace Pelrenor.Plugin.AutoCAD.Writeback;

/// <summary>
/// Carries a writeback's unit results into the session, as the sidecar does for writeback_result:
/// written units become Written (their target marked current), failed ones Failed; Revision moves
/// on when any unit matched, WritebackVersion when any was written.
/// </summary>
internal static class WritebackSessionUpdater
{
    public static TranslationSession Apply(TranslationSession session, IReadOnlyList<AutoCadWritebackUnitResult> results)
    {
        var statuses = new Dictionary<string, TranslationUnitStatus>(StringComparer.Ordinal);
        foreach (var result in results)
        {
            if (string.Equals(result.Status, "written", StringComparison.OrdinalIgnoreCase)) statuses[result.UnitId] = TranslationUnitStatus.Written;
            else if (string.Equals(result.Status, "failed", StringComparison.OrdinalIgnoreCase)) statuses[result.UnitId] = TranslationUnitStatus.Failed;
        }

        var matched = false;
        var wroteAny = false;
        var units = session.Units.Select(unit =>
        {
            if (!statuses.TryGetValue(unit.UnitId, out var status))
            {
                return unit;
            }

            matched = true;
            wroteAny |= status == TranslationUnitStatus.Written;
            var updated = unit with { Status = status };
            return status == TranslationUnitStatus.Written ? TranslationResultSafety.MarkTargetCurrent(updated) : updated;
        }).ToArray();

        return matched
            ? session with
            {
                Units = units,
                Revision = session.Revision + 1,
                WritebackVersion = wroteAny ? session.WritebackVersion + 1 : session.WritebackVersion
            }
            : session;
    }
}
