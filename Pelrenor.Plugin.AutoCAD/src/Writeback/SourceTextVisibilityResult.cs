/*
 * Immutable tally of one source-text visibility operation: a count for each outcome plus detail
 * messages.
 */
namespace Pelrenor.Plugin.AutoCAD.Writeback;

internal sealed record SourceTextVisibilityResult(
    int Referenced,
    int Changed,
    int AlreadyInDesiredState,
    int InPlaceSkipped,
    int Failed,
    int HiddenByLayer,
    IReadOnlyList<string> Details);
