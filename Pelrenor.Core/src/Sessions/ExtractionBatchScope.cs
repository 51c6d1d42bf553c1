using System.Reflection;

namespace Pelrenor.Core.Sessions;

/// <summary>
/// One extraction run: its number, mode (full or window_selection), time and the number of units
/// it found.
/// </summary>
[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record ExtractionBatch(int Batch, string Mode, DateTimeOffset Timestamp, int Count);

/// <summary>
/// Narrows a session to the units of one extraction batch.
/// </summary>
public static class ExtractionBatchScope
{
    /// <summary>
    /// A null batch means the whole session.
    /// </summary>
    public static IReadOnlyList<TranslationUnit> Select(TranslationSession session, int? batch)
        => batch is null
            ? session.Units
            : session.Units.Where(unit => unit.ExtractionBatches?.Contains(batch.Value) == true).ToArray();

    public static int CountMembers(TranslationSession session, int batch) => Select(session, batch).Count();

    /// <summary>
    /// The latest batch when some unit still belongs to it; otherwise null (the whole session).
    /// </summary>
    public static int? GetDefaultBatch(TranslationSession session)
    {
        if (session.ExtractionBatches is not { Count: > 0 } batches)
        {
            return null;
        }

        var latest = batches.Max(static batch => batch.Batch);
        return CountMembers(session, latest) > 0 ? latest : null;
    }
}
