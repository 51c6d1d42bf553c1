/*
 * Immutable record pairing a scale candidate with its measured width, text height, line spacing
 * and score, compared by value.
 */
namespace Pelrenor.Plugin.AutoCAD.TranslationEditing;

internal sealed record MeasuredMTextCandidate(
    MTextScaleCandidate Scale,
    double Width,
    double TextHeight,
    double LineSpacingFactor,
    double Score);
