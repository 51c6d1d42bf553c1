// Stand-in for the AutoCAD 2026 curve entities (Line, Arc, Circle, Ellipse, Polyline, Polyline2d
// and its vertices): geometry kept as given, extents computed exactly from it (arc and bulge
// extremes included). Plain replacement, not Autodesk code.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// CurveGeometry turns a bulged segment into its arc's center, radius and sweep, then yields the
/// segment's two ends plus every quarter point the arc passes, so axis-aligned bounds come from a
/// short list of points. These plane points are then mapped to world through the entity's normal
/// and elevation. Arc and ellipse extents likewise collect the end points and the inner parameters
/// where a coordinate peaks. Transforms rewrite the stored points, normals, angles and widths in
/// place, and a mirroring transform negates polyline bulges. Polyline2d holds its Vertex2d objects
/// pending until it joins a database and then keeps their ids, and a clone starts from pending
/// copies of the source's live vertices.
/// </summary>
internal static class CurveGeometry
{
    /// <summary>Start, end and every quarter point a counter-clockwise arc passes, as (cos, sin) pairs scaled by radius.</summary>
    internal static IEnumerable<(double X, double Y)> ArcExtremes(double radius, double start, double sweep)
    {
        yield return (radius * Math.Cos(start), radius * Math.Sin(start));
        yield return (radius * Math.Cos(start + sweep), radius * Math.Sin(start + sweep));
        for (var quarter = Math.Ceiling(start / (Math.PI / 2)); quarter * Math.PI / 2 < start + sweep; quarter++)
        {
            var angle = quarter * Math.PI / 2;
            yield return (radius * Math.Cos(angle), radius * Math.Sin(angle));
        }
    }

    internal static double Sweep(double start, double end)
    {
        var sweep = end - start;
        while (sweep <= 0) sweep += 2 * Math.PI;
        return sweep;
    }

    /// <summary>The points bounding a polyline segment from p1 to p2 with the given bulge.</summary>
    internal static IEnumerable<Point2d> Segment(Point2d p1, Point2d p2, double bulge)
    {
        yield return p1;
        yield return p2;
        var chord = p1.GetDistanceTo(p2);
        if (Math.Abs(bulge) < 1e-12 || chord == 0) yield break;
        var ux = (p2.X - p1.X) / chord;
        var uy = (p2.Y - p1.Y) / chord;
        var offset = chord * (1 - bulge * bulge) / (4 * bulge);
        var cx = (p1.X + p2.X) / 2 - uy * offset;
        var cy = (p1.Y + p2.Y) / 2 + ux * offset;
        var radius = chord * (1 + bulge * bulge) / (4 * Math.Abs(bulge));
        var sweep = 4 * Math.Atan(bulge);
        var start = Math.Atan2(p1.Y - cy, p1.X - cx);
        if (sweep < 0) { start += sweep; sweep = -sweep; }
        foreach (var (x, y) in ArcExtremes(radius, start, sweep)) yield return new Point2d(cx + x, cy + y);
    }

    internal static IEnumerable<Point2d> Loop(IReadOnlyList<(Point2d Point, double Bulge)> vertices, bool closed)
    {
        for (var index = 0; index < vertices.Count; index++)
        {
            if (index == vertices.Count - 1 && !closed)
            {
                yield return vertices[index].Point;
                break;
            }
            var next = vertices[(index + 1) % vertices.Count];
            foreach (var point in Segment(vertices[index].Point, next.Point, vertices[index].Bulge)) yield return point;
        }
    }

    /// <summary>A point given in the plane of normal at elevation, in world coordinates.</summary>
    internal static Point3d ToWorld(Vector3d normal, double x, double y, double elevation)
        => new Point3d(x, y, elevation).TransformBy(Matrix3d.PlaneToWorld(normal));

    /// <summary>A world point in the plane coordinates of normal.</summary>
    internal static Point3d ToPlane(Vector3d normal, Point3d point) => point.TransformBy(Matrix3d.WorldToPlane(normal));
}

public class Line : Curve
{
    internal Point3d startPoint;
    internal Point3d endPoint;
    internal Vector3d normal = Vector3d.ZAxis;
    internal double thickness;

    public Line() { }

    public Line(Point3d pointer1, Point3d pointer2)
    {
        startPoint = pointer1;
        endPoint = pointer2;
    }

    public Point3d StartPoint { get => startPoint; set { AssertWriteEnabled(); startPoint = value; } }
    public Point3d EndPoint { get => endPoint; set { AssertWriteEnabled(); endPoint = value; } }
    public Vector3d Normal { get => normal; set { AssertWriteEnabled(); normal = value.GetNormal(); } }
    public double Thickness { get => thickness; set { AssertWriteEnabled(); thickness = value; } }

    public override Extents3d GeometricExtents => Extents3d.Of([startPoint, endPoint]);

    internal override void TransformCore(Matrix3d transform)
    {
        startPoint = startPoint.TransformBy(transform);
        endPoint = endPoint.TransformBy(transform);
        normal = normal.TransformBy(transform).GetNormal();
    }
}

public class Circle : Curve
{
    internal Point3d center;
    internal double radius;
    internal Vector3d normal = Vector3d.ZAxis;
    internal double thickness;

    public Circle() { }

    public Circle(Point3d center, Vector3d normal, double radius)
    {
        this.center = center;
        this.normal = normal.GetNormal();
        this.radius = radius;
    }

    public Point3d Center { get => center; set { AssertWriteEnabled(); center = value; } }
    public double Radius { get => radius; set { AssertWriteEnabled(); radius = value; } }
    public Vector3d Normal { get => normal; set { AssertWriteEnabled(); normal = value.GetNormal(); } }
    public double Thickness { get => thickness; set { AssertWriteEnabled(); thickness = value; } }
    public override Matrix3d Ecs => Matrix3d.PlaneToWorld(normal);

    public override Extents3d GeometricExtents
    {
        get
        {
            var n = normal.GetNormal();
            var half = new Vector3d(
                radius * Math.Sqrt(Math.Max(0, 1 - n.X * n.X)),
                radius * Math.Sqrt(Math.Max(0, 1 - n.Y * n.Y)),
                radius * Math.Sqrt(Math.Max(0, 1 - n.Z * n.Z)));
            return Extents3d.Of([center - half, center + half]);
        }
    }

    internal override void TransformCore(Matrix3d transform)
    {
        center = center.TransformBy(transform);
        radius *= transform.ScaleFactor;
        normal = normal.TransformBy(transform).GetNormal();
    }
}

public class Arc : Curve
{
    internal Point3d center;
    internal double radius;
    internal double startAngle;
    internal double endAngle;
    internal Vector3d normal = Vector3d.ZAxis;
    internal double thickness;

    public Arc() { }

    public Arc(Point3d center, double radius, double startAngle, double endAngle)
        : this(center, Vector3d.ZAxis, radius, startAngle, endAngle) { }

    public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
    {
        this.center = center;
        this.normal = normal.GetNormal();
        this.radius = radius;
        this.startAngle = TextLayout.NormalizeAngle(startAngle);
        this.endAngle = TextLayout.NormalizeAngle(endAngle);
    }

    public Point3d Center { get => center; set { AssertWriteEnabled(); center = value; } }
    public double Radius { get => radius; set { AssertWriteEnabled(); radius = value; } }
    public double StartAngle { get => startAngle; set { AssertWriteEnabled(); startAngle = TextLayout.NormalizeAngle(value); } }
    public double EndAngle { get => endAngle; set { AssertWriteEnabled(); endAngle = TextLayout.NormalizeAngle(value); } }
    public Vector3d Normal { get => normal; set { AssertWriteEnabled(); normal = value.GetNormal(); } }
    public double Thickness { get => thickness; set { AssertWriteEnabled(); thickness = value; } }
    public override Matrix3d Ecs => Matrix3d.PlaneToWorld(normal);

    public override Extents3d GeometricExtents
    {
        get
        {
            var plane = CurveGeometry.ToPlane(normal, center);
            return Extents3d.Of(CurveGeometry.ArcExtremes(radius, startAngle, CurveGeometry.Sweep(startAngle, endAngle))
                .Select(p => CurveGeometry.ToWorld(normal, plane.X + p.X, plane.Y + p.Y, plane.Z)));
        }
    }

    internal override void TransformCore(Matrix3d transform)
    {
        var (newNormal, delta, scale) = TextLayout.Transform(normal, 0, transform);
        center = center.TransformBy(transform);
        radius *= scale;
        normal = newNormal;
        startAngle = TextLayout.NormalizeAngle(startAngle + delta);
        endAngle = TextLayout.NormalizeAngle(endAngle + delta);
    }
}

public class Ellipse : Curve
{
    internal Point3d center;
    internal Vector3d majorAxis = Vector3d.XAxis;
    internal Vector3d normal = Vector3d.ZAxis;
    internal double radiusRatio = 1.0;
    internal double startParam;
    internal double endParam = 2 * Math.PI;

    public Ellipse() { }

    /// <summary>Start and end are angles from the major axis; they are kept as the matching ellipse parameters.</summary>
    public Ellipse(Point3d center, Vector3d unitNormal, Vector3d majorAxis, double radiusRatio, double startAngle, double endAngle)
    {
        if (radiusRatio <= 0 || radiusRatio > 1 || majorAxis.Length == 0) throw new Exception(ErrorStatus.InvalidInput);
        this.center = center;
        normal = unitNormal.GetNormal();
        this.majorAxis = majorAxis;
        this.radiusRatio = radiusRatio;
        var full = Math.Abs(endAngle - startAngle) >= 2 * Math.PI - 1e-12;
        startParam = TextLayout.NormalizeAngle(ParamOf(startAngle));
        endParam = full ? startParam + 2 * Math.PI : TextLayout.NormalizeAngle(ParamOf(endAngle));
        if (endParam <= startParam) endParam += 2 * Math.PI;
    }

    public Point3d Center { get => center; set { AssertWriteEnabled(); center = value; } }
    public Vector3d MajorAxis => majorAxis;
    public Vector3d MinorAxis => normal.CrossProduct(majorAxis).GetNormal() * (majorAxis.Length * radiusRatio);
    public Vector3d Normal => normal;
    public double RadiusRatio { get => radiusRatio; set { AssertWriteEnabled(); radiusRatio = value; } }
    public double StartParam { get => startParam; set { AssertWriteEnabled(); startParam = value; } }
    public double EndParam { get => endParam; set { AssertWriteEnabled(); endParam = value; } }
    public override Matrix3d Ecs => Matrix3d.PlaneToWorld(normal);

    public override Extents3d GeometricExtents
    {
        get
        {
            var a = majorAxis;
            var b = MinorAxis;
            var parameters = new List<double> { startParam, endParam };
            foreach (var (ai, bi) in new[] { (a.X, b.X), (a.Y, b.Y), (a.Z, b.Z) })
            {
                var t = Math.Atan2(bi, ai);
                for (var k = -2; k <= 4; k++)
                {
                    var candidate = t + k * Math.PI;
                    if (candidate > startParam && candidate < endParam) parameters.Add(candidate);
                }
            }
            return Extents3d.Of(parameters.Select(t => center + a * Math.Cos(t) + b * Math.Sin(t)));
        }
    }

    private double ParamOf(double angle) => Math.Atan2(Math.Sin(angle), radiusRatio * Math.Cos(angle));

    internal override void TransformCore(Matrix3d transform)
    {
        center = center.TransformBy(transform);
        majorAxis = majorAxis.TransformBy(transform);
        normal = normal.TransformBy(transform).GetNormal();
    }
}

/// <summary>One vertex of a lightweight polyline (saved as {x, y, bulge, startWidth, endWidth}).</summary>
internal struct PolylineVertex
{
    internal double x;
    internal double y;
    internal double bulge;
    internal double startWidth;
    internal double endWidth;
}

public class Polyline : Curve
{
    internal List<PolylineVertex> vertices = new();
    internal bool closed;
    internal double elevation;
    internal Vector3d normal = Vector3d.ZAxis;
    internal double thickness;
    internal bool plinegen;

    public Polyline() { }

    public int NumberOfVertices => vertices.Count;
    public bool Closed { get => closed; set { AssertWriteEnabled(); closed = value; } }
    public double Elevation { get => elevation; set { AssertWriteEnabled(); elevation = value; } }
    public Vector3d Normal { get => normal; set { AssertWriteEnabled(); normal = value.GetNormal(); } }
    public double Thickness { get => thickness; set { AssertWriteEnabled(); thickness = value; } }
    public bool Plinegen { get => plinegen; set { AssertWriteEnabled(); plinegen = value; } }
    public override Matrix3d Ecs => Matrix3d.PlaneToWorld(normal);

    /// <summary>The one width of every segment; InvalidInput when the segments' widths differ.</summary>
    public double ConstantWidth
    {
        get
        {
            if (vertices.Count == 0) return 0;
            var width = vertices[0].startWidth;
            if (vertices.Any(vertex => vertex.startWidth != width || vertex.endWidth != width)) throw new Exception(ErrorStatus.InvalidInput);
            return width;
        }
        set
        {
            AssertWriteEnabled();
            for (var index = 0; index < vertices.Count; index++)
                vertices[index] = vertices[index] with { startWidth = value, endWidth = value };
        }
    }

    public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
    {
        AssertWriteEnabled();
        if (index < 0 || index > vertices.Count) throw new Exception(ErrorStatus.InvalidIndex);
        vertices.Insert(index, new PolylineVertex { x = pt.X, y = pt.Y, bulge = bulge, startWidth = startWidth, endWidth = endWidth });
    }

    public Point3d GetPoint3dAt(int index) => CurveGeometry.ToWorld(normal, vertices[Check(index)].x, vertices[Check(index)].y, elevation);
    public double GetBulgeAt(int index) => vertices[Check(index)].bulge;
    public double GetStartWidthAt(int index) => vertices[Check(index)].startWidth;
    public double GetEndWidthAt(int index) => vertices[Check(index)].endWidth;

    public override Extents3d GeometricExtents
        => Extents3d.Of(CurveGeometry.Loop(vertices.Select(v => (new Point2d(v.x, v.y), v.bulge)).ToList(), closed)
            .Select(point => CurveGeometry.ToWorld(normal, point.X, point.Y, elevation)));

    internal override void CopyCollections() => vertices = new List<PolylineVertex>(vertices);

    internal override void TransformCore(Matrix3d transform)
    {
        var world = Enumerable.Range(0, vertices.Count).Select(index => GetPoint3dAt(index).TransformBy(transform)).ToList();
        var (newNormal, _, scale) = TextLayout.Transform(normal, 0, transform);
        var mirrored = Vector3d.XAxis.TransformBy(transform).CrossProduct(Vector3d.YAxis.TransformBy(transform)).DotProduct(Vector3d.ZAxis.TransformBy(transform)) < 0;
        normal = newNormal;
        for (var index = 0; index < vertices.Count; index++)
        {
            var local = CurveGeometry.ToPlane(normal, world[index]);
            elevation = local.Z;
            vertices[index] = vertices[index] with
            {
                x = local.X, y = local.Y,
                bulge = mirrored ? -vertices[index].bulge : vertices[index].bulge,
                startWidth = vertices[index].startWidth * scale, endWidth = vertices[index].endWidth * scale,
            };
        }
    }

    private int Check(int index) => index >= 0 && index < vertices.Count ? index : throw new Exception(ErrorStatus.InvalidIndex);
}

public enum Poly2dType { SimplePoly = 0, FitCurvePoly = 1, QuadSplinePoly = 2, CubicSplinePoly = 3 }

public class Vertex2d : Entity
{
    internal Point3d position;
    internal double bulge;
    internal double startWidth;
    internal double endWidth;
    internal double tangent;

    public Vertex2d() { }

    public Vertex2d(Point3d position, double bulge, double startWidth, double endWidth, double tangent)
    {
        this.position = position;
        this.bulge = bulge;
        this.startWidth = startWidth;
        this.endWidth = endWidth;
        this.tangent = tangent;
    }

    public Point3d Position { get => position; set { AssertWriteEnabled(); position = value; } }
    public double Bulge { get => bulge; set { AssertWriteEnabled(); bulge = value; } }
    public double StartWidth { get => startWidth; set { AssertWriteEnabled(); startWidth = value; } }
    public double EndWidth { get => endWidth; set { AssertWriteEnabled(); endWidth = value; } }
    public override Extents3d GeometricExtents => Extents3d.Of([position]);

    internal override void TransformCore(Matrix3d transform) => position = position.TransformBy(transform);
}

/// <summary>An old-style 2D polyline: its vertices are Vertex2d objects owned by it.</summary>
public class Polyline2d : Curve, System.Collections.IEnumerable
{
    internal Poly2dType polyType;
    internal bool closed;
    internal double elevation;
    internal Vector3d normal = Vector3d.ZAxis;
    internal double thickness;
    internal double defaultStartWidth;
    internal double defaultEndWidth;
    internal bool linetypeGenerationOn;
    internal List<ObjectId> vertices = new();
    [RuntimeOnly] internal List<Vertex2d> pending = new();

    public Polyline2d() { }

    public Polyline2d(Poly2dType type, Point3dCollection vertices, double elevation, bool closed, double startWidth, double endWidth, DoubleCollection bulges)
    {
        polyType = type;
        this.elevation = elevation;
        this.closed = closed;
        defaultStartWidth = startWidth;
        defaultEndWidth = endWidth;
        for (var index = 0; index < vertices.Count; index++)
            pending.Add(new Vertex2d(vertices[index], bulges is not null && index < bulges.Count ? bulges[index] : 0, startWidth, endWidth, 0));
    }

    public Poly2dType PolyType { get => polyType; set { AssertWriteEnabled(); polyType = value; } }
    public bool Closed { get => closed; set { AssertWriteEnabled(); closed = value; } }
    public double Elevation { get => elevation; set { AssertWriteEnabled(); elevation = value; } }
    public Vector3d Normal { get => normal; set { AssertWriteEnabled(); normal = value.GetNormal(); } }
    public double Thickness { get => thickness; set { AssertWriteEnabled(); thickness = value; } }
    public double DefaultStartWidth { get => defaultStartWidth; set { AssertWriteEnabled(); defaultStartWidth = value; } }
    public double DefaultEndWidth { get => defaultEndWidth; set { AssertWriteEnabled(); defaultEndWidth = value; } }
    public bool LinetypeGenerationOn { get => linetypeGenerationOn; set { AssertWriteEnabled(); linetypeGenerationOn = value; } }
    public override Matrix3d Ecs => Matrix3d.PlaneToWorld(normal);

    /// <summary>The ids of the vertices, in order.</summary>
    public IEnumerator<ObjectId> GetEnumerator() => vertices.Where(id => id.IsValid && !id.IsErased).ToList().GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    internal IReadOnlyList<Vertex2d> VertexObjects()
        => database is null ? pending : vertices.Select(id => id.Target).OfType<Vertex2d>().Where(vertex => !vertex.erased).ToList();

    public override Extents3d GeometricExtents
        => Extents3d.Of(CurveGeometry.Loop(VertexObjects().Select(v => (new Point2d(v.position.X, v.position.Y), v.bulge)).ToList(), closed)
            .Select(point => CurveGeometry.ToWorld(normal, point.X, point.Y, elevation)));

    internal override IEnumerable<DBObject> PendingParts => pending;

    internal override void CopyCollections() => vertices = new List<ObjectId>(vertices);

    internal override void AfterClone(DBObject source)
    {
        pending = ((Polyline2d)source).VertexObjects().Select(vertex => (Vertex2d)vertex.Clone()).ToList();
        vertices = new List<ObjectId>();
    }

    internal override void OnAddedToDatabase()
    {
        foreach (var vertex in pending) vertices.Add(database!.AddObject(vertex, ObjectId));
        pending = new List<Vertex2d>();
    }

    internal override void TransformCore(Matrix3d transform)
    {
        foreach (var vertex in VertexObjects())
        {
            OpenPartForWrite(vertex);
            vertex.TransformCore(transform);
        }
        normal = normal.TransformBy(transform).GetNormal();
    }
}
