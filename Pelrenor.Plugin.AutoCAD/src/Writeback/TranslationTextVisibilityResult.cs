/*
 * Reports counts from a translation text visibility change, plus detail strings.
 */
namespace Pelrenor.Plugin.AutoCAD.Writeback;

internal sealed record TranslationTextVisibilityResult(
    int Translations,
    int Changed,
    int AlreadyInDesiredState,
    int Failed,
    IReadOnlyList<string> Details);
