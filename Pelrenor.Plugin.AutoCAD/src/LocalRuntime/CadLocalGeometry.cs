/*
 * Pure 2D geometry in local coordinates: it recognises a rectangular cell around a candidate box,
 * either from a set of corner points or from nearby axis-aligned segments, and tests rectangles
 * and segments for overlap and containment. Both cell finders derive their tolerances from the
 * text height (15% for snapping, 10% for minimum size) and return null rather than throwing when
 * the input does not form a cell. Every public method checks its rectangles with Validate, so
 * non-finite or inverted bounds raise ArgumentException. The segment test reduces to a box reject,
 * an endpoint-inside check and an orientation-based edge crossing test.
 */
namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

internal static class CadLocalGeometry
{
    /// <summary>
    /// Accepts the points as a cell only when their bounding box exceeds twice the minimum
    /// dimension on both axes, the candidate's center lies inside that box widened by the
    /// tolerance, every point sits on one of the four box lines, and each corner has a point near
    /// it. Example with textHeight 2: tolerance 0.3 and minimum dimension 0.2, so both sides must
    /// exceed 0.4. Fewer than four points, or any NaN or infinite coordinate, yields null instead
    /// of an exception.
    /// </summary>
    public static CadLocalRect? FindAxisAlignedCellBounds(
        IReadOnlyList<CadLocalPoint> points,
        CadLocalRect candidateBounds,
        double textHeight)
    {
        if (points == null) throw new ArgumentNullException(nameof(points));
        Validate(candidateBounds);
        if (!IsFinite(textHeight) || textHeight <= 0) throw new ArgumentOutOfRangeException(nameof(textHeight));
        if (points.Count < 4 || points.Any(point => !IsFinite(point.X) || !IsFinite(point.Y)))
            return null;

        double minX = points.Min(point => point.X);
        double minY = points.Min(point => point.Y);
        double maxX = points.Max(point => point.X);
        double maxY = points.Max(point => point.Y);
        // The 1e-6 floors keep both tolerances strictly positive even for very small text heights.
        double tolerance = Math.Max(textHeight * 0.15, 0.000001);
        double minimumDimension = Math.Max(textHeight * 0.1, 0.000001);
        var bounds = new CadLocalRect(minX, minY, maxX, maxY);
        if (bounds.Width <= minimumDimension * 2.0 || bounds.Height <= minimumDimension * 2.0)
            return null;
        if (candidateBounds.CenterX < minX - tolerance || candidateBounds.CenterX > maxX + tolerance ||
            candidateBounds.CenterY < minY - tolerance || candidateBounds.CenterY > maxY + tolerance)
            return null;
        // A point fails only when its X is near neither vertical line and its Y is near neither
        // horizontal line, so points along an edge pass but an interior point rejects the whole
        // set.
        if (points.Any(point =>
                (!IsNear(point.X, minX, tolerance) && !IsNear(point.X, maxX, tolerance)) &&
                (!IsNear(point.Y, minY, tolerance) && !IsNear(point.Y, maxY, tolerance))) ||
            !HasCorner(points, minX, minY, tolerance) ||
            !HasCorner(points, maxX, minY, tolerance) ||
            !HasCorner(points, maxX, maxY, tolerance) ||
            !HasCorner(points, minX, maxY, tolerance))
            return null;
        return bounds;
    }

    /// <summary>
    /// Picks the nearest roughly vertical segment on each side of the candidate's center that spans
    /// the center's Y, and the nearest roughly horizontal segments below and above that span its X,
    /// then builds the cell from their center lines. Returns null when any side is missing, the
    /// cell is too thin, or a chosen edge stops short of the cell's corners by more than the
    /// tolerance.
    /// </summary>
    public static CadRectangularRegion? FindEnclosingRectangularCell(
        IReadOnlyList<CadLocalSegment> segments,
        CadLocalRect candidateBounds,
        double textHeight)
    {
        if (segments == null) throw new ArgumentNullException(nameof(segments));
        Validate(candidateBounds);
        if (!IsFinite(textHeight) || textHeight <= 0) throw new ArgumentOutOfRangeException(nameof(textHeight));

        double axisTolerance = Math.Max(textHeight * 0.15, 0.000001);
        double minimumDimension = Math.Max(textHeight * 0.1, 0.000001);
        double centerX = candidateBounds.CenterX;
        double centerY = candidateBounds.CenterY;
        // A segment counts as vertical when its X change is within the tolerance; it must also
        // reach the center's Y, or it cannot close the cell around the candidate.
        var verticalSegments = segments
            .Where(segment => Math.Abs(segment.End.X - segment.Start.X) <= axisTolerance)
            .Where(segment => segment.MinY <= centerY + axisTolerance && segment.MaxY >= centerY - axisTolerance)
            .ToArray();
        var horizontalSegments = segments
            .Where(segment => Math.Abs(segment.End.Y - segment.Start.Y) <= axisTolerance)
            .Where(segment => segment.MinX <= centerX + axisTolerance && segment.MaxX >= centerX - axisTolerance)
            .ToArray();
        // Segments within the tolerance of the center are on neither side; descending order makes
        // the first hit the closest one. Example: center X 10, tolerance 0.3, verticals at X 2 and
        // 8 gives the left edge at 8.
        var left = verticalSegments.Where(segment => segment.CenterX < centerX - axisTolerance)
            .OrderByDescending(segment => segment.CenterX)
            .FirstOrDefault();
        var right = verticalSegments.Where(segment => segment.CenterX > centerX + axisTolerance)
            .OrderBy(segment => segment.CenterX)
            .FirstOrDefault();
        var bottom = horizontalSegments.Where(segment => segment.CenterY < centerY - axisTolerance)
            .OrderByDescending(segment => segment.CenterY)
            .FirstOrDefault();
        var top = horizontalSegments.Where(segment => segment.CenterY > centerY + axisTolerance)
            .OrderBy(segment => segment.CenterY)
            .FirstOrDefault();
        if (left == null || right == null || bottom == null || top == null) return null;

        var cell = new CadLocalRect(left.CenterX, bottom.CenterY, right.CenterX, top.CenterY);
        if (cell.Width <= minimumDimension * 2.0 || cell.Height <= minimumDimension * 2.0)
            return null;
        // Each edge must cover its full side of the cell: a left edge from Y 0 to 5 fails when the
        // cell top is 6 and the tolerance is 0.3.
        if (left.MinY > cell.MinY + axisTolerance || left.MaxY < cell.MaxY - axisTolerance ||
            right.MinY > cell.MinY + axisTolerance || right.MaxY < cell.MaxY - axisTolerance ||
            bottom.MinX > cell.MinX + axisTolerance || bottom.MaxX < cell.MaxX - axisTolerance ||
            top.MinX > cell.MinX + axisTolerance || top.MaxX < cell.MaxX - axisTolerance)
            return null;

        // A very short segment can pass both the vertical and horizontal filters, so ids are
        // deduplicated case-insensitively before reporting.
        string[] edgeIds = new[] { left.Id, right.Id, bottom.Id, top.Id }
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return new CadRectangularRegion(cell, edgeIds, minimumDimension);
    }

    /// <summary>
    /// Overlap is strict by a 1e-8 margin, so touching rectangles do not intersect: [0,1] and [1,2]
    /// fail because 1 &gt; 1 + 1e-8 is false.
    /// </summary>
    public static bool Intersects(CadLocalRect left, CadLocalRect right)
    {
        Validate(left);
        Validate(right);
        return left.MinX < right.MaxX - 0.00000001 && left.MaxX > right.MinX + 0.00000001 &&
               left.MinY < right.MaxY - 0.00000001 && left.MaxY > right.MinY + 0.00000001;
    }

    /// <summary>
    /// Treats the rectangle as grown by the clearance on every side, then reports overlap when the
    /// segment has an endpoint inside it or crosses any of its four edges; a segment passing fully
    /// through must cross an edge.
    /// </summary>
    public static bool Intersects(CadLocalRect candidate, CadLocalSegment segment, double clearance)
    {
        Validate(candidate);
        if (segment == null) throw new ArgumentNullException(nameof(segment));
        if (!IsFinite(clearance) || clearance < 0) throw new ArgumentOutOfRangeException(nameof(clearance));

        var expanded = new CadLocalRect(
            candidate.MinX - clearance,
            candidate.MinY - clearance,
            candidate.MaxX + clearance,
            candidate.MaxY + clearance);
        // Cheap reject when the segment's extent lies entirely beyond one side of the grown
        // rectangle.
        if (segment.MaxX < expanded.MinX || segment.MinX > expanded.MaxX ||
            segment.MaxY < expanded.MinY || segment.MinY > expanded.MaxY)
            return false;
        if (Contains(expanded, segment.Start) || Contains(expanded, segment.End)) return true;

        var a = new CadLocalPoint(expanded.MinX, expanded.MinY);
        var b = new CadLocalPoint(expanded.MaxX, expanded.MinY);
        var c = new CadLocalPoint(expanded.MaxX, expanded.MaxY);
        var d = new CadLocalPoint(expanded.MinX, expanded.MaxY);
        return SegmentsIntersect(segment.Start, segment.End, a, b) ||
               SegmentsIntersect(segment.Start, segment.End, b, c) ||
               SegmentsIntersect(segment.Start, segment.End, c, d) ||
               SegmentsIntersect(segment.Start, segment.End, d, a);
    }

    /// <summary>
    /// The inner rectangle must fit inside the outer one shrunk by the clearance, with 1e-8 slack:
    /// outer X 0..10 and clearance 1 admit inner X 1..9.
    /// </summary>
    public static bool Contains(CadLocalRect outer, CadLocalRect inner, double clearance)
    {
        Validate(outer);
        Validate(inner);
        if (!IsFinite(clearance) || clearance < 0) throw new ArgumentOutOfRangeException(nameof(clearance));

        return inner.MinX >= outer.MinX + clearance - 0.00000001 &&
               inner.MaxX <= outer.MaxX - clearance + 0.00000001 &&
               inner.MinY >= outer.MinY + clearance - 0.00000001 &&
               inner.MaxY <= outer.MaxY - clearance + 0.00000001;
    }

    private static bool Contains(CadLocalRect rect, CadLocalPoint point) =>
        point.X >= rect.MinX && point.X <= rect.MaxX && point.Y >= rect.MinY && point.Y <= rect.MaxY;

    private static bool HasCorner(
        IEnumerable<CadLocalPoint> points, double x, double y, double tolerance) =>
        points.Any(point => IsNear(point.X, x, tolerance) && IsNear(point.Y, y, tolerance));

    private static bool IsNear(double left, double right, double tolerance) =>
        Math.Abs(left - right) <= tolerance;

    /// <summary>
    /// Touching and collinear cases come first: an endpoint whose cross product is near zero lies
    /// on the other segment's line, and its bounding-box check then confirms it lies on the
    /// segment. Otherwise the segments must cross properly, with each one's endpoints on strictly
    /// opposite sides of the other.
    /// </summary>
    private static bool SegmentsIntersect(
        CadLocalPoint firstStart,
        CadLocalPoint firstEnd,
        CadLocalPoint secondStart,
        CadLocalPoint secondEnd)
    {
        double first = Cross(firstStart, firstEnd, secondStart);
        double second = Cross(firstStart, firstEnd, secondEnd);
        double third = Cross(secondStart, secondEnd, firstStart);
        double fourth = Cross(secondStart, secondEnd, firstEnd);
        const double epsilon = 0.000000001;
        if ((Math.Abs(first) <= epsilon && OnSegment(firstStart, firstEnd, secondStart)) ||
            (Math.Abs(second) <= epsilon && OnSegment(firstStart, firstEnd, secondEnd)) ||
            (Math.Abs(third) <= epsilon && OnSegment(secondStart, secondEnd, firstStart)) ||
            (Math.Abs(fourth) <= epsilon && OnSegment(secondStart, secondEnd, firstEnd)))
            return true;
        return first * second < 0 && third * fourth < 0;
    }

    /// <summary>
    /// Z component of (end - start) x (point - start): positive when the point lies
    /// counterclockwise of the direction, negative when clockwise, near zero when collinear.
    /// </summary>
    private static double Cross(CadLocalPoint start, CadLocalPoint end, CadLocalPoint point) =>
        (end.X - start.X) * (point.Y - start.Y) - (end.Y - start.Y) * (point.X - start.X);

    /// <summary>
    /// Only a bounding-box test; it means "on the segment" because callers use it only after
    /// finding collinearity.
    /// </summary>
    private static bool OnSegment(CadLocalPoint start, CadLocalPoint end, CadLocalPoint point) =>
        point.X >= Math.Min(start.X, end.X) - 0.000000001 &&
        point.X <= Math.Max(start.X, end.X) + 0.000000001 &&
        point.Y >= Math.Min(start.Y, end.Y) - 0.000000001 &&
        point.Y <= Math.Max(start.Y, end.Y) + 0.000000001;

    /// <summary>
    /// Degenerate rectangles with MinX equal to MaxX or MinY equal to MaxY pass; only non-finite or
    /// inverted bounds throw.
    /// </summary>
    private static void Validate(CadLocalRect rect)
    {
        if (!IsFinite(rect.MinX) || !IsFinite(rect.MinY) || !IsFinite(rect.MaxX) || !IsFinite(rect.MaxY) ||
            rect.MinX > rect.MaxX || rect.MinY > rect.MaxY)
            throw new ArgumentException("局部矩形无效。", nameof(rect));
    }

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
