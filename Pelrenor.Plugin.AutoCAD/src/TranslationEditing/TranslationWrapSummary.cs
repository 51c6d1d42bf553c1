/*
 * Immutable outcome of a translation wrapping pass: counts for the selection, updates, each fit
 * level, each skip reason and failures, plus detail lines.
 */
using System.Collections.Generic;

namespace Pelrenor.Plugin.AutoCAD.TranslationEditing;

internal sealed record TranslationWrapSummary(
    int SelectedTranslations,
    int Updated,
    int Reflowed,
    int LightFit,
    int StandardFit,
    int CompactFit,
    int DetectedCells,
    int SkippedUnsupported,
    int SkippedReadable,
    int SkippedCollision,
    int Failed,
    IReadOnlyList<string> Details);
