using Autodesk.AutoCAD.DatabaseServices;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

/// <summary>
/// A point in source-text local coordinates (see CadNativeLayoutGeometry).
/// </summary>
internal sealed record CadLocalPoint(double X, double Y);

/// <summary>
/// Axis-aligned rectangle in source-text local coordinates, given by its corners (not by origin
/// and size).
/// </summary>
internal sealed record CadLocalRect(double MinX, double MinY, double MaxX, double MaxY)
{
    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;
    public double CenterX => (MinX + MaxX) / 2.0;
    public double CenterY => (MinY + MaxY) / 2.0;
}

/// <summary>
/// A straight edge of a line or polyline; Id is the entity handle, plus ":vertex" for polylines.
/// </summary>
internal sealed record CadLocalSegment(string Id, CadLocalPoint Start, CadLocalPoint End)
{
    public double MinX => Math.Min(Start.X, End.X);
    public double MaxX => Math.Max(Start.X, End.X);
    public double MinY => Math.Min(Start.Y, End.Y);
    public double MaxY => Math.Max(Start.Y, End.Y);
    public double CenterX => (Start.X + End.X) / 2.0;
    public double CenterY => (Start.Y + End.Y) / 2.0;
}

/// <summary>
/// A hard region that may hold the text: its bounds, the ids of the edges or cell forming it, and
/// the clearance the text must keep from them.
/// </summary>
internal sealed record CadRectangularRegion(
    CadLocalRect Bounds,
    IReadOnlyList<string> BoundaryIds,
    double Clearance);

internal sealed record CadTableCellRegion(string TableHandle, CadRectangularRegion Region);

/// <summary>
/// A visible neighbour of the source text in its owner block; straight-edged ones carry their
/// segments, the rest are tested by bounds.
/// </summary>
internal sealed record CadNativeObstacle(
    Entity Entity,
    string Handle,
    string Kind,
    Extents3d WorldBounds,
    bool UsesLinearSegments,
    IReadOnlyList<CadLocalSegment> Segments);

internal sealed record CadNativeLayoutGeometryResult(
    CadLayoutFitEvidenceDto FitEvidence,
    IReadOnlyList<CadCollisionEvidenceDto> Collisions);
