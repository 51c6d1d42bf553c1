/*
 * Takes the units the translation editor saved for one drawing file and writes their target text
 * into each stored project session whose drawing matches that file. Sync filters the usable units,
 * then walks every project and drawing in a new ProjectStore. For each matching drawing with a
 * loadable session, it rewrites the units whose ids match and registers the new session copy.
 * IsSameDrawing decides the drawing match. Any exception ends the scan and is logged, and the
 * caller gets a zero count and a message.
 */
using System.Collections.Generic;
using System.Linq;
using Pelrenor.Core.Projects;
using Pelrenor.Core.Sessions;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;
using Pelrenor.Core.Translation;

namespace Pelrenor.Plugin.AutoCAD.TranslationEditing;

/// <summary>
/// UpdatedUnits totals the rewritten units across all sessions. Message is empty whenever nothing
/// was rewritten.
/// </summary>
internal sealed record TranslationSessionSyncResult(int UpdatedUnits, string Message);

/// <summary>
/// Copies saved translations into every stored project session that belongs to the same drawing.
/// </summary>
internal sealed class TranslationSessionSyncService
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<TranslationSessionSyncService>();

    /// <summary>
    /// Example: two saved units u1 and u2 for session S, and a matching drawing whose session S
    /// holds u1, u2 and u3. Then u1 and u2 are rewritten, revision 5 becomes 6, and the result
    /// count is 2.
    /// </summary>
    public TranslationSessionSyncResult Sync(
        string dwgFilePath,
        IReadOnlyList<TranslationEditUnitResult> savedUnits)
    {
        // Blank paths and empty lists return before the store is opened. A null list would throw
        // here, outside the try.
        if (string.IsNullOrWhiteSpace(dwgFilePath) || savedUnits.Count == 0)
            return new TranslationSessionSyncResult(0, string.Empty);
        // Failed units carry null metadata, and units without session and unit ids cannot be
        // matched, so both are dropped here.
        var updates = savedUnits
            .Where(result => result.Success &&
                result.Metadata is not null &&
                !string.IsNullOrWhiteSpace(result.Metadata.SessionId) &&
                !string.IsNullOrWhiteSpace(result.Metadata.UnitId))
            .ToArray();
        if (updates.Length == 0)
            return new TranslationSessionSyncResult(0, string.Empty);

        try
        {
            var store = new ProjectStore();
            // Hashed once, then compared against the hash of each candidate path.
            var currentPathHash = CadDrawingIdentity.ComputePathHash(dwgFilePath);
            var updatedTotal = 0;
            foreach (var project in store.ScanProjects())
            {
                foreach (var drawing in store.GetDrawings(project.ProjectId))
                {
                    // A drawing matches by case-insensitive path, or by path hash when the
                    // candidate path is not blank.
                    if (!IsSameDrawing(dwgFilePath, currentPathHash, drawing.DwgFilePath))
                        continue;
                    // Drawings without a stored session are skipped.
                    var session = store.TryLoadSession(project.ProjectId, drawing.DrawingId);
                    if (session is null) continue;
                    // Only this session's updates apply. When a unit id repeats, the last one in
                    // request order wins.
                    var updateMap = updates
                        .Where(update => update.Metadata is not null &&
                            string.Equals(
                                update.Metadata.SessionId,
                                session.SessionId,
                                StringComparison.Ordinal))
                        .GroupBy(update => update.Metadata!.UnitId, StringComparer.Ordinal)
                        .ToDictionary(
                            group => group.Key,
                            group => group.Last(),
                            StringComparer.Ordinal);
                    // Sessions that none of the updates name are left untouched and are not
                    // registered again.
                    if (updateMap.Count == 0) continue;

                    var updatedInSession = 0;
                    // The counter is bumped inside the lambda. ToArray forces it to run before the
                    // check below.
                    var units = session.Units
                        .Select(unit =>
                        {
                            if (!updateMap.TryGetValue(
                                    unit.UnitId, out var update)) return unit;
                            updatedInSession++;
                            // The saved editable text replaces the target, the status becomes
                            // Reviewed and the source becomes manual, all before MarkTargetCurrent
                            // gets the copy.
                            return TranslationResultSafety.MarkTargetCurrent(
                                unit with
                                {
                                    TargetText = update.StoredEditableTargetText,
                                    Status = TranslationUnitStatus.Reviewed,
                                    TranslationSource = "manual"
                                });
                        })
                        .ToArray();
                    // Saved ids that exist in no unit of this session change nothing, so the
                    // session is not rewritten.
                    if (updatedInSession == 0) continue;

                    // Bumps the revision by one and registers the session as active.
                    var next = session with
                    {
                        Units = units,
                        Revision = session.Revision + 1
                    };
                    store.RegisterSession(
                        project.ProjectId,
                        drawing.DrawingId,
                        next,
                        bindActiveDwg: true);
                    // The same path can match drawings in several projects, so one saved unit can
                    // add to the total more than once.
                    updatedTotal += updatedInSession;
                }
            }

            // The message embeds the total count.
            return updatedTotal > 0
                ? new TranslationSessionSyncResult(
                    updatedTotal,
                    $"已同步 {updatedTotal} 条项目会话译文")
                : new TranslationSessionSyncResult(0, string.Empty);
        }
        catch (Exception exception)
        {
            // Sessions registered before the exception are not rolled back.
            Log.Warning(exception,
                "Translation editor could not synchronize project session for {Dwg}",
                dwgFilePath);
            return new TranslationSessionSyncResult(
                0, "图中译文已保存，但项目会话同步失败；请稍后在工作台重新读取图中译文");
        }
    }

    private static bool IsSameDrawing(
        string currentPath,
        string currentHash,
        string candidatePath)
    {
        // The caller has already rejected blank current paths, so a blank candidate never matches
        // by either test.
        return string.Equals(currentPath, candidatePath, StringComparison.OrdinalIgnoreCase) ||
            (!string.IsNullOrWhiteSpace(candidatePath) &&
             string.Equals(currentHash, CadDrawingIdentity.ComputePathHash(candidatePath),
                 StringComparison.OrdinalIgnoreCase));
    }
}
