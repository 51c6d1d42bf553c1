namespace Pelrenor.Plugin.AutoCAD.TranslationEditing;

/// <summary>
/// How much a translation had to give up to fit, lightest first: Reflow only rewraps, Light,
/// Standard and Compact shrink ever more.
/// </summary>
internal enum LayoutFitTier
{
    Reflow,
    Light,
    Standard,
    Compact
}

/// <summary>
/// Scales for a single-line text (DBText, attribute): height and width factor.
/// </summary>
internal sealed record SingleLineScaleCandidate(LayoutFitTier Tier, double HeightScale, double WidthFactorScale);

/// <summary>
/// Scales for an MText: text height and line spacing.
/// </summary>
internal sealed record MTextScaleCandidate(LayoutFitTier Tier, double HeightScale, double LineSpacingScale);

/// <summary>
/// Axis-aligned rectangle given by its corners.
/// </summary>
internal sealed record LayoutRect(double MinX, double MinY, double MaxX, double MaxY)
{
    public double Area => Math.Max(0, MaxX - MinX) * Math.Max(0, MaxY - MinY);

    /// <summary>
    /// Zero when the rectangles only touch or do not meet.
    /// </summary>
    public double IntersectionArea(LayoutRect other)
        => Math.Max(0, Math.Min(MaxX, other.MaxX) - Math.Max(MinX, other.MinX))
           * Math.Max(0, Math.Min(MaxY, other.MaxY) - Math.Max(MinY, other.MinY));

    public bool Contains(LayoutRect other)
        => other.MinX >= MinX && other.MaxX <= MaxX && other.MinY >= MinY && other.MaxY <= MaxY;
}

/// <summary>
/// A straight line of the drawing, e.g. a room or table-cell wall.
/// </summary>
internal sealed record LayoutSegment(double StartX, double StartY, double EndX, double EndY)
{
    public double MinX => Math.Min(StartX, EndX);
    public double MaxX => Math.Max(StartX, EndX);
    public double MinY => Math.Min(StartY, EndY);
    public double MaxY => Math.Max(StartY, EndY);
    public double CenterX => (StartX + EndX) / 2.0;
    public double CenterY => (StartY + EndY) / 2.0;
}
