/*
 * Decides whether translated drawing text should be wrapped and produces ordered width and scale
 * candidates for fitting it. It also finds a rectangular cell around a point from line segments
 * and judges whether an overlap with another shape should block placement. Each method is a
 * stateless calculation that shares only the two default constants. The width lists come back
 * widest first, and the scale lists come back ordered by fit tier and then by how much they shrink
 * the text, so they can be tried in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrenor.Plugin.AutoCAD.TranslationEditing;

internal static class TranslationWrapPlanner
{
    // This planner decides when translated DWG text should become a taller block
    // and estimates whether the requested text can fit into an enclosed room.
    public const double DefaultReadableLineUnits = 38;
    /// <summary>
    /// Line count above which an already wrapped block is treated as too tall.
    /// </summary>
    public const double DefaultReadableLineCount = 6;

    /// <summary>
    /// A collision forces a wrap even when the size inputs are missing or nonpositive.
    /// </summary>
    public static bool NeedsWrap(
        double visualWidth,
        double textHeight,
        bool alreadyWrapped,
        bool hasCollision,
        double readableLineUnits = DefaultReadableLineUnits,
        double actualHeight = 0,
        double readableLineCount = DefaultReadableLineCount)
    {
        if (hasCollision)
        {
            return true;
        }

        if (visualWidth <= 0 || textHeight <= 0)
        {
            return false;
        }

        if (alreadyWrapped)
        {
            if (actualHeight <= 0)
            {
                return false;
            }

            // Already wrapped text is rewrapped only when it is both tall and narrow. For example,
            // height 1, actualHeight 8 and width 20 give 8 lines, which is more than 6, and 20 is
            // below 38 × 0.75 = 28.5, so this returns true.
            var lineCount = actualHeight / textHeight;
            var averageLineWidth = visualWidth / textHeight;
            return lineCount > readableLineCount && averageLineWidth < readableLineUnits * 0.75;
        }

        // For example, width 50 at height 1 gives 50 units, which exceeds 38 and triggers a wrap.
        var lineUnits = visualWidth / textHeight;
        return lineUnits > readableLineUnits;
    }

    public static IReadOnlyList<double> BuildCandidateWidths(
        double visualWidth,
        double textHeight,
        double? availableWidth = null,
        double? currentWidth = null,
        double readableLineUnits = DefaultReadableLineUnits)
    {
        if (visualWidth <= 0 || textHeight <= 0)
        {
            return Array.Empty<double>();
        }

        // The floor is 6 text heights when an available width bounds the layout and 12 text
        // heights otherwise.
        var minimumWidth = textHeight * (availableWidth.HasValue ? 6 : 12);
        // A missing or nonpositive current width falls back to the measured visual width.
        var sourceWidth = currentWidth.GetValueOrDefault();
        if (sourceWidth <= 0)
        {
            sourceWidth = visualWidth;
        }

        var readableWidth = textHeight * readableLineUnits;
        // Without an available width, the ceiling is the larger of the source width and the
        // readable width, so candidates can exceed the source.
        var maxWidth = availableWidth ?? Math.Max(sourceWidth, readableWidth);
        if (maxWidth <= 0)
        {
            return Array.Empty<double>();
        }

        var cappedReadableWidth = Math.Min(maxWidth, readableWidth);

        // Candidates mix multiples of the source width, fixed text-height multiples and fractions
        // of the visual width, each capped at the ceiling.
        var rawCandidates = new[]
        {
            maxWidth,
            Math.Min(maxWidth, sourceWidth * 3d),
            Math.Min(maxWidth, sourceWidth * 2d),
            Math.Min(maxWidth, sourceWidth * 1.5d),
            Math.Min(maxWidth, sourceWidth * 1.25d),
            Math.Min(maxWidth, sourceWidth),
            cappedReadableWidth,
            Math.Min(maxWidth, textHeight * 30),
            Math.Min(maxWidth, textHeight * 24),
            Math.Min(maxWidth, textHeight * 18),
            Math.Min(maxWidth, visualWidth * 0.8),
            Math.Min(maxWidth, visualWidth * 0.65),
            Math.Min(maxWidth, visualWidth * 0.5),
            minimumWidth
        };

        var normalized = new List<double>();
        foreach (var raw in rawCandidates)
        {
            // When the ceiling is below the floor, every candidate collapses to the ceiling and
            // only one width survives; otherwise each candidate is raised to the floor.
            var clamped = maxWidth < minimumWidth ? maxWidth : Math.Max(minimumWidth, raw);
            // Widths within a tenth of a text height of one already kept are dropped, and the
            // earlier one stays; at height 2 that tolerance is 0.2.
            if (!normalized.Any(existing => Math.Abs(existing - clamped) < textHeight * 0.1))
            {
                normalized.Add(clamped);
            }
        }

        return normalized.OrderByDescending(width => width).ToArray();
    }

    /// <summary>
    /// The loops form 8 heights × 7 width factors, which is 56 pairs. Skipping the unscaled pair
    /// leaves 55 candidates.
    /// </summary>
    public static IReadOnlyList<SingleLineScaleCandidate> BuildSingleLineScaleCandidates()
    {
        var widthFactors = new[] { 1.0, 0.95, 0.9, 0.85, 0.8, 0.75, 0.7 };
        var heights = new[] { 1.0, 0.95, 0.9, 0.85, 0.8, 0.75, 0.7, 0.65 };
        var candidates = new List<SingleLineScaleCandidate>();

        foreach (var height in heights)
        {
            foreach (var factor in widthFactors)
            {
                if (height >= 0.999 && factor >= 0.999)
                {
                    continue;
                }

                candidates.Add(new SingleLineScaleCandidate(ClassifySingleLineTier(height, factor), height, factor));
            }
        }

        // Height loss weighs 5 per unit and width loss 1.5, so within the Light tier height 1.0
        // with factor 0.85 (score 0.225) comes before height 0.95 with factor 1.0 (score 0.25).
        return candidates
            .OrderBy(candidate => candidate.Tier)
            .ThenBy(ScoreSingleLineCandidate)
            .ToArray();
    }

    /// <summary>
    /// Builds 8 heights × 4 line spacings, which is 32 candidates. The unscaled pair is kept here
    /// and is the only one classed as Reflow.
    /// </summary>
    public static IReadOnlyList<MTextScaleCandidate> BuildMTextScaleCandidates()
    {
        var heights = new[] { 1.0, 0.95, 0.9, 0.85, 0.8, 0.75, 0.7, 0.65 };
        var lineSpacings = new[] { 1.0, 0.95, 0.9, 0.85 };
        var candidates = new List<MTextScaleCandidate>();

        foreach (var height in heights)
        {
            foreach (var lineSpacing in lineSpacings)
            {
                candidates.Add(new MTextScaleCandidate(ClassifyMTextTier(height, lineSpacing), height, lineSpacing));
            }
        }

        return candidates
            .OrderBy(candidate => candidate.Tier)
            .ThenBy(candidate => (1.0 - candidate.HeightScale) * 5.0 + (1.0 - candidate.LineSpacingScale) * 2.0)
            .ToArray();
    }

    /// <summary>
    /// Tiers are checked from loosest to tightest. For example, height 0.85 with factor 0.8 fails
    /// Light but meets Standard.
    /// </summary>
    private static LayoutFitTier ClassifySingleLineTier(double heightScale, double widthFactorScale)
    {
        if (heightScale >= 0.90 && widthFactorScale >= 0.85)
        {
            return LayoutFitTier.Light;
        }

        if (heightScale >= 0.80 && widthFactorScale >= 0.75)
        {
            return LayoutFitTier.Standard;
        }

        return LayoutFitTier.Compact;
    }

    private static LayoutFitTier ClassifyMTextTier(double heightScale, double lineSpacingScale)
    {
        if (heightScale >= 0.999 && lineSpacingScale >= 0.999)
        {
            return LayoutFitTier.Reflow;
        }

        if (heightScale >= 0.90 && lineSpacingScale >= 0.90)
        {
            return LayoutFitTier.Light;
        }

        if (heightScale >= 0.80 && lineSpacingScale >= 0.85)
        {
            return LayoutFitTier.Standard;
        }

        return LayoutFitTier.Compact;
    }

    private static double ScoreSingleLineCandidate(SingleLineScaleCandidate candidate)
    {
        return (1.0 - candidate.HeightScale) * 5.0 + (1.0 - candidate.WidthFactorScale) * 1.5;
    }

    /// <summary>
    /// Looks for the nearest bounding segment on each side of the center and accepts the rectangle
    /// only if all four segments fully frame it.
    /// </summary>
    public static bool TryFindEnclosingCell(
        IEnumerable<LayoutSegment> segments,
        double centerX,
        double centerY,
        double textHeight,
        out LayoutRect cell)
    {
        cell = new LayoutRect(0, 0, 0, 0);
        // The tolerance is 15% of the text height, with a tiny floor so that a zero height still
        // gives a positive tolerance.
        var tolerance = Math.Max(textHeight * 0.15, 0.000001);
        var all = segments.ToArray();
        // A segment counts as vertical when its endpoints differ in X by no more than the
        // tolerance, and it must reach the center's Y level.
        var vertical = all
            .Where(segment => Math.Abs(segment.EndX - segment.StartX) <= tolerance)
            .Where(segment => segment.MinY <= centerY + tolerance && segment.MaxY >= centerY - tolerance)
            .ToArray();
        var horizontal = all
            .Where(segment => Math.Abs(segment.EndY - segment.StartY) <= tolerance)
            .Where(segment => segment.MinX <= centerX + tolerance && segment.MaxX >= centerX - tolerance)
            .ToArray();

        // The nearest wall on each side is chosen by segment center. Walls within the tolerance of
        // the center line are ignored.
        var left = vertical
            .Where(segment => segment.CenterX < centerX - tolerance)
            .OrderByDescending(segment => segment.CenterX)
            .FirstOrDefault();
        var right = vertical
            .Where(segment => segment.CenterX > centerX + tolerance)
            .OrderBy(segment => segment.CenterX)
            .FirstOrDefault();
        var bottom = horizontal
            .Where(segment => segment.CenterY < centerY - tolerance)
            .OrderByDescending(segment => segment.CenterY)
            .FirstOrDefault();
        var top = horizontal
            .Where(segment => segment.CenterY > centerY + tolerance)
            .OrderBy(segment => segment.CenterY)
            .FirstOrDefault();

        // If any side has no segment, the method fails and the out value stays a zero rectangle.
        if (left == null || right == null || bottom == null || top == null)
        {
            return false;
        }

        var minX = left.CenterX;
        var maxX = right.CenterX;
        var minY = bottom.CenterY;
        var maxY = top.CenterY;
        // The cell must be wider and taller than one text height.
        if (maxX - minX <= textHeight || maxY - minY <= textHeight)
        {
            return false;
        }

        // Each side must span its full edge within the tolerance, so a short stub that stops
        // before a corner does not close the cell.
        if (left.MinY > minY + tolerance || left.MaxY < maxY - tolerance ||
            right.MinY > minY + tolerance || right.MaxY < maxY - tolerance ||
            bottom.MinX > minX + tolerance || bottom.MaxX < maxX - tolerance ||
            top.MinX > minX + tolerance || top.MaxX < maxX - tolerance)
        {
            return false;
        }

        cell = new LayoutRect(minX, minY, maxX, maxY);
        return true;
    }

    public static bool IsBlockingCollision(LayoutRect candidate, LayoutRect obstacle, double oversizedContainmentRatio = 20)
    {
        // Shapes that touch or are apart have zero overlap and never block.
        var overlap = candidate.IntersectionArea(obstacle);
        if (overlap <= 0)
        {
            return false;
        }

        // Outer titles, borders, and rough geometry noise can physically
        // contain a room callout. That should not veto the text, while a real
        // neighboring object that overlaps the candidate is still blocking.
        if (obstacle.Contains(candidate) &&
            candidate.Area > 0 &&
            obstacle.Area / candidate.Area >= oversizedContainmentRatio)
        {
            // For example, a candidate of area 10 inside an obstacle of area 250 gives a ratio of
            // 25, which is at least 20, so it does not block. The check on a positive candidate
            // area keeps the division from using zero.
            return false;
        }

        return true;
    }
}
