/*
 * Two immutable records hold the counts of a translation cleanup: one previews it and one reports
 * its result.
 */
using System.Collections.Generic;

namespace Pelrenor.Plugin.AutoCAD.Writeback;

internal sealed record TranslationCleanupPreview(
    int Deletable, int QuickTranslations, int WorkspaceTranslations, int InPlaceSkipped);

internal sealed record TranslationCleanupResult(
    int Deleted, int InPlaceSkipped, int Failed,
    IReadOnlyList<string> Details);
