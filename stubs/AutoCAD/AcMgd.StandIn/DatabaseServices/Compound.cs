// Stand-in for the AutoCAD 2026 block references, tables, dimensions and hatches (managed API):
// block references with their attributes, tables as a grid of row heights and column widths,
// rotated dimensions and polyline-bounded hatches. Plain replacement, not Autodesk code.
using System.Collections;
using System.Globalization;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// Each entity computes its world extents from its stored geometry and applies a transform by
/// rewriting that geometry in place. A block reference holds its attributes in two phases: before
/// it joins a database they sit in a pending list, and when it is added each attribute is added to
/// the database with the reference's id and its returned id is kept. A clone starts from pending
/// copies of the source's live attributes. Block extents map each definition member's extents
/// through BlockTransform and then add the attributes' own extents. A table places its cells from
/// running sums of row heights and column widths, and its transform folds the scale into those
/// sizes. Dimensions put the measurement in place of "&lt;&gt;" in their text.
/// </summary>
public class BlockReference : Entity
{
    internal Point3d position;
    internal double rotation;
    internal Scale3d scaleFactors = new(1.0);
    internal Vector3d normal = Vector3d.ZAxis;
    internal ObjectId blockTableRecord;
    internal List<ObjectId> attributes = new();
    [RuntimeOnly] internal List<AttributeReference> pendingAttributes = new();

    internal BlockReference() { }

    public AttributeCollection AttributeCollection => new(this);
    public override Matrix3d Ecs => Matrix3d.PlaneToWorld(normal);

    /// <summary>Block definition coordinates to world: scale, rotate, place in the reference's plane, move to Position.</summary>
    public Matrix3d BlockTransform
    {
        get
        {
            var origin = blockTableRecord.Target is BlockTableRecord block ? block.origin : Point3d.Origin;
            var scale = new Matrix3d([scaleFactors.X, 0, 0, 0, 0, scaleFactors.Y, 0, 0, 0, 0, scaleFactors.Z, 0, 0, 0, 0, 1]);
            var ecs = Matrix3d.PlaneToWorld(normal);
            var placed = CurveGeometry.ToPlane(normal, position);
            return ecs * Matrix3d.Displacement(placed - Point3d.Origin) * Matrix3d.Rotation(rotation, Vector3d.ZAxis, Point3d.Origin)
                * scale * Matrix3d.Displacement(Point3d.Origin - origin);
        }
    }

    public override Extents3d GeometricExtents
    {
        get
        {
            var points = new List<Point3d>();
            if (blockTableRecord.Target is BlockTableRecord block)
            {
                var transform = BlockTransform;
                foreach (var id in block.entities)
                {
                    if (id.Target is not Entity member || member.erased) continue;
                    try { points.AddRange(member.GeometricExtents.Corners().Select(point => point.TransformBy(transform))); }
                    catch (Exception) { }
                }
            }
            foreach (var attribute in AttributeObjects())
            {
                try { points.AddRange(attribute.GeometricExtents.Corners()); }
                catch (Exception) { }
            }
            return Extents3d.Of(points);
        }
    }

    internal IReadOnlyList<AttributeReference> AttributeObjects()
        => database is null ? pendingAttributes : attributes.Select(id => id.Target).OfType<AttributeReference>().Where(item => !item.erased).ToList();

    internal override IEnumerable<DBObject> PendingParts => pendingAttributes;

    internal override void CopyCollections() => attributes = new List<ObjectId>(attributes);

    internal override void AfterClone(DBObject source)
    {
        pendingAttributes = ((BlockReference)source).AttributeObjects().Select(item => (AttributeReference)item.Clone()).ToList();
        attributes = new List<ObjectId>();
    }

    internal override void OnAddedToDatabase()
    {
        foreach (var attribute in pendingAttributes) attributes.Add(database!.AddObject(attribute, ObjectId));
        pendingAttributes = new List<AttributeReference>();
    }

    internal override void TransformCore(Matrix3d transform)
    {
        var (newNormal, delta, scale) = TextLayout.Transform(normal, rotation, transform);
        position = position.TransformBy(transform);
        normal = newNormal;
        rotation = delta;
        scaleFactors = new Scale3d(scaleFactors.X * scale, scaleFactors.Y * scale, scaleFactors.Z * scale);
        foreach (var attribute in AttributeObjects())
        {
            OpenPartForWrite(attribute);
            attribute.TransformCore(transform);
        }
    }
}

/// <summary>The attribute references of a block reference.</summary>
public sealed class AttributeCollection : IEnumerable
{
    private readonly BlockReference _owner;

    internal AttributeCollection(BlockReference owner) => _owner = owner;

    public IEnumerator<ObjectId> GetEnumerator()
        => _owner.attributes.Where(id => id.IsValid && !id.IsErased).ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A table: Position is its top-left corner, rows run downwards and columns to the right.</summary>
public class Table : BlockReference
{
    internal List<double> rowHeights = new();
    internal List<double> columnWidths = new();

    public Table() { }

    public int NumRows => rowHeights.Count;
    public int NumColumns => columnWidths.Count;

    /// <summary>Adds the cell's corners (top-left, top-right, bottom-left, bottom-right) in world coordinates.</summary>
    public void GetCellExtents(int row, int column, bool isOuterCell, Point3dCollection pts)
    {
        ArgumentNullException.ThrowIfNull(pts);
        if (row < 0 || row >= NumRows || column < 0 || column >= NumColumns) throw new Exception(ErrorStatus.InvalidIndex);
        var left = columnWidths.Take(column).Sum();
        var top = -rowHeights.Take(row).Sum();
        var right = left + columnWidths[column];
        var bottom = top - rowHeights[row];
        foreach (var (x, y) in new[] { (left, top), (right, top), (left, bottom), (right, bottom) })
            pts.Add(TextLayout.Place(position, normal, rotation, x, y));
    }

    public override Extents3d GeometricExtents
    {
        get
        {
            if (NumRows == 0 || NumColumns == 0) throw new Exception(ErrorStatus.InvalidExtents);
            return TextLayout.Box(position, normal, rotation, 0, -rowHeights.Sum(), columnWidths.Sum(), 0);
        }
    }

    internal override void CopyCollections()
    {
        base.CopyCollections();
        rowHeights = new List<double>(rowHeights);
        columnWidths = new List<double>(columnWidths);
    }

    internal override void TransformCore(Matrix3d transform)
    {
        var scale = transform.ScaleFactor;
        base.TransformCore(transform);
        scaleFactors = new Scale3d(1.0);
        rowHeights = rowHeights.Select(value => value * scale).ToList();
        columnWidths = columnWidths.Select(value => value * scale).ToList();
    }
}

public abstract class Dimension : Entity
{
    internal string dimensionText = string.Empty;
    internal string prefix = string.Empty;
    internal string suffix = string.Empty;
    internal Point3d textPosition;
    internal double textRotation;
    internal AttachmentPoint textAttachment = AttachmentPoint.MiddleCenter;
    internal string dimensionStyleName = "Standard";
    internal double dimtxt = 2.5;
    internal Color dimclrd = Color.FromColorIndex(ColorMethod.ByBlock, 0);
    internal Color dimclre = Color.FromColorIndex(ColorMethod.ByBlock, 0);
    internal Color dimclrt = Color.FromColorIndex(ColorMethod.ByBlock, 0);
    internal Vector3d normal = Vector3d.ZAxis;

    public string DimensionText { get => dimensionText; set { AssertWriteEnabled(); dimensionText = value ?? string.Empty; } }
    public string Prefix { get => prefix; set { AssertWriteEnabled(); prefix = value ?? string.Empty; } }
    public string Suffix { get => suffix; set { AssertWriteEnabled(); suffix = value ?? string.Empty; } }
    public Point3d TextPosition { get => textPosition; set { AssertWriteEnabled(); textPosition = value; } }
    public double TextRotation { get => textRotation; set { AssertWriteEnabled(); textRotation = value; } }
    public AttachmentPoint TextAttachment { get => textAttachment; set { AssertWriteEnabled(); textAttachment = value; } }
    public string DimensionStyleName { get => dimensionStyleName; set { AssertWriteEnabled(); dimensionStyleName = value; } }
    public double Dimtxt { get => dimtxt; set { AssertWriteEnabled(); dimtxt = value; } }
    public Color Dimclrd { get => dimclrd; set { AssertWriteEnabled(); dimclrd = value; } }
    public Color Dimclre { get => dimclre; set { AssertWriteEnabled(); dimclre = value; } }
    public Color Dimclrt { get => dimclrt; set { AssertWriteEnabled(); dimclrt = value; } }
    public Vector3d Normal { get => normal; set { AssertWriteEnabled(); normal = value.GetNormal(); } }
    public override Matrix3d Ecs => Matrix3d.PlaneToWorld(normal);

    public virtual double Measurement => 0;

    /// <summary>The text the dimension shows: DimensionText with "&lt;&gt;" standing for the measurement.</summary>
    internal string DisplayText
    {
        get
        {
            var measured = Measurement.ToString("0.##", CultureInfo.InvariantCulture);
            var text = string.IsNullOrEmpty(dimensionText) ? "<>" : dimensionText;
            return prefix + text.Replace("<>", measured) + suffix;
        }
    }

    /// <summary>The stand-in draws no dimension block, so there is nothing to regenerate.</summary>
    public void RecomputeDimensionBlock(bool forceUpdate)
    {
    }

    internal abstract IEnumerable<Point3d> DefinitionPoints { get; }

    public override Extents3d GeometricExtents
    {
        get
        {
            var width = TextLayout.Width(TextLayout.Display(DisplayText), dimtxt, 1.0);
            var text = TextLayout.Box(textPosition, normal, textRotation, -width / 2, -dimtxt / 2, width / 2, dimtxt / 2);
            text.AddExtents(Extents3d.Of(DefinitionPoints));
            return text;
        }
    }
}

public class RotatedDimension : Dimension
{
    internal Point3d xLine1Point;
    internal Point3d xLine2Point;
    internal Point3d dimLinePoint;
    internal double rotation;

    public RotatedDimension() { }

    public override double Measurement
        => Math.Abs((xLine2Point - xLine1Point).DotProduct(new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0)));

    internal override IEnumerable<Point3d> DefinitionPoints => [xLine1Point, xLine2Point, dimLinePoint];

    internal override void TransformCore(Matrix3d transform)
    {
        var (newNormal, newRotation, _) = TextLayout.Transform(normal, rotation, transform);
        var (_, newTextRotation, _) = TextLayout.Transform(normal, textRotation, transform);
        xLine1Point = xLine1Point.TransformBy(transform);
        xLine2Point = xLine2Point.TransformBy(transform);
        dimLinePoint = dimLinePoint.TransformBy(transform);
        textPosition = textPosition.TransformBy(transform);
        normal = newNormal;
        rotation = newRotation;
        textRotation = newTextRotation;
    }
}

public enum HatchStyle { Normal = 0, Outer = 1, Ignore = 2 }

public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }

[Flags]
public enum HatchLoopTypes
{
    Default = 0, External = 1, Polyline = 2, Derived = 4, Textbox = 8, Outermost = 16, NotClosed = 32,
    SelfIntersecting = 64, TextIsland = 128, Duplicate = 256,
}

public sealed class BulgeVertex
{
    public BulgeVertex(Point2d vertex, double bulge)
    {
        Vertex = vertex;
        Bulge = bulge;
    }

    public Point2d Vertex { get; set; }
    public double Bulge { get; set; }
}

public sealed class BulgeVertexCollection : System.Collections.ObjectModel.Collection<BulgeVertex>, IDisposable
{
    public void Dispose() { }
}

/// <summary>A copy of one boundary loop of a hatch.</summary>
public sealed class HatchLoop : IDisposable
{
    internal HatchLoop(HatchLoopTypes loopType, IEnumerable<BulgeVertex> vertices)
    {
        LoopType = loopType;
        foreach (var vertex in vertices) Polyline.Add(vertex);
    }

    public HatchLoopTypes LoopType { get; }
    public bool IsPolyline => (LoopType & HatchLoopTypes.Polyline) != 0;
    public BulgeVertexCollection Polyline { get; } = new();
    public Curve2dCollection Curves { get; } = new();
    public void Dispose() { }
}

/// <summary>A hatch loop as saved: {loopType, vertices: [{x, y, bulge}]}.</summary>
internal sealed class HatchLoopData
{
    internal HatchLoopTypes loopType;
    internal List<HatchVertexData> vertices = new();
}

internal struct HatchVertexData
{
    internal double x;
    internal double y;
    internal double bulge;
}

public class Hatch : Entity
{
    internal string patternName = string.Empty;
    internal HatchPatternType patternType = HatchPatternType.PreDefined;
    internal bool associative;
    internal HatchStyle hatchStyle = HatchStyle.Normal;
    internal Vector3d normal = Vector3d.ZAxis;
    internal double elevation;
    internal List<HatchLoopData> loops = new();
    internal List<ObjectId> associatedObjects = new();

    public Hatch() { }

    public string PatternName => patternName;
    public bool IsSolidFill => string.Equals(patternName, "SOLID", StringComparison.OrdinalIgnoreCase);
    public bool Associative { get => associative; set { AssertWriteEnabled(); associative = value; } }
    public HatchStyle HatchStyle { get => hatchStyle; set { AssertWriteEnabled(); hatchStyle = value; } }
    public Vector3d Normal { get => normal; set { AssertWriteEnabled(); normal = value.GetNormal(); } }
    public double Elevation { get => elevation; set { AssertWriteEnabled(); elevation = value; } }
    public int NumberOfLoops => loops.Count;
    public override Matrix3d Ecs => Matrix3d.PlaneToWorld(normal);

    public void SetHatchPattern(HatchPatternType patternType, string patternName)
    {
        AssertWriteEnabled();
        this.patternType = patternType;
        this.patternName = patternName ?? string.Empty;
    }

    /// <summary>Adds a polyline loop: the vertices with one bulge each (missing bulges are 0).</summary>
    public void AppendLoop(HatchLoopTypes loopType, Point2dCollection vertices, DoubleCollection bulges)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        AssertWriteEnabled();
        var loop = new HatchLoopData { loopType = loopType | HatchLoopTypes.Polyline };
        for (var index = 0; index < vertices.Count; index++)
            loop.vertices.Add(new HatchVertexData { x = vertices[index].X, y = vertices[index].Y, bulge = bulges is not null && index < bulges.Count ? bulges[index] : 0 });
        loops = new List<HatchLoopData>(loops) { loop };
    }

    public HatchLoop GetLoopAt(int loopIndex)
    {
        if (loopIndex < 0 || loopIndex >= loops.Count) throw new Exception(ErrorStatus.InvalidIndex);
        var loop = loops[loopIndex];
        return new HatchLoop(loop.loopType, loop.vertices.Select(v => new BulgeVertex(new Point2d(v.x, v.y), v.bulge)));
    }

    public ObjectIdCollection GetAssociatedObjectIds() => new(associatedObjects.ToArray());

    public override Extents3d GeometricExtents
        => Extents3d.Of(loops.Where(loop => loop.vertices.Count > 0)
            .SelectMany(loop => CurveGeometry.Loop(loop.vertices.Select(v => (new Point2d(v.x, v.y), v.bulge)).ToList(), true))
            .Select(point => CurveGeometry.ToWorld(normal, point.X, point.Y, elevation)));

    internal override void CopyCollections()
    {
        loops = loops.Select(loop => new HatchLoopData { loopType = loop.loopType, vertices = new List<HatchVertexData>(loop.vertices) }).ToList();
        associatedObjects = new List<ObjectId>(associatedObjects);
    }

    internal override void RemapReferences(Func<ObjectId, ObjectId> map) => associatedObjects = new List<ObjectId>();

    internal override void TransformCore(Matrix3d transform)
    {
        var oldNormal = normal;
        var (newNormal, _, _) = TextLayout.Transform(normal, 0, transform);
        normal = newNormal;
        foreach (var loop in loops)
            for (var index = 0; index < loop.vertices.Count; index++)
            {
                var vertex = loop.vertices[index];
                var world = CurveGeometry.ToWorld(oldNormal, vertex.x, vertex.y, elevation).TransformBy(transform);
                var local = CurveGeometry.ToPlane(normal, world);
                loop.vertices[index] = vertex with { x = local.X, y = local.Y };
                elevation = local.Z;
            }
    }
}
