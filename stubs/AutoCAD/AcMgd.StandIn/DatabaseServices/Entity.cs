// Stand-in for Autodesk.AutoCAD.DatabaseServices.Entity and its text entities (AutoCAD 2026
// managed API). Extents are computed, not rendered: a text line is as high as its height and as
// wide as its characters (a CJK/full-width character one height wide, any other 0.6 of a height,
// times the width factor). Plain replacement, not Autodesk code.
using System.Globalization;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices;

public abstract class Entity : DBObject
{
    internal string layer = "0";
    internal Color color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
    internal string linetype = "ByLayer";
    internal double linetypeScale = 1.0;
    internal LineWeight lineWeight = LineWeight.ByLayer;
    internal bool visible = true;

    public string Layer
    {
        get => layer;
        set
        {
            AssertWriteEnabled();
            if (database is null) { layer = value; return; }
            var id = database.FindLayer(value);
            if (id.IsNull) throw new Exception(ErrorStatus.KeyNotFound, "Layer not found: " + value);
            layer = ((LayerTableRecord)id.Target!).name;
        }
    }

    public ObjectId LayerId
    {
        get => (database ?? HostApplicationServices.WorkingDatabase).FindLayer(layer);
        set
        {
            AssertWriteEnabled();
            layer = value.Target is LayerTableRecord record ? record.name : throw new Exception(ErrorStatus.InvalidInput);
        }
    }

    public Color Color
    {
        get => color;
        set { AssertWriteEnabled(); color = value ?? throw new ArgumentNullException(nameof(value)); }
    }

    public int ColorIndex
    {
        get => color.ColorIndex;
        set { AssertWriteEnabled(); color = Color.FromColorIndex(ColorMethod.ByAci, (short)value); }
    }

    public string Linetype
    {
        get => linetype;
        set { AssertWriteEnabled(); linetype = value; }
    }

    public double LinetypeScale
    {
        get => linetypeScale;
        set { AssertWriteEnabled(); linetypeScale = value; }
    }

    public LineWeight LineWeight
    {
        get => lineWeight;
        set { AssertWriteEnabled(); lineWeight = value; }
    }

    public bool Visible
    {
        get => visible;
        set { AssertWriteEnabled(); visible = value; }
    }

    /// <summary>The entity coordinate system (identity for entities that have no plane of their own).</summary>
    public virtual Matrix3d Ecs => Matrix3d.Identity;

    public virtual Extents3d GeometricExtents => throw new Exception(ErrorStatus.InvalidExtents);

    public void TransformBy(Matrix3d transform)
    {
        AssertWriteEnabled();
        TransformCore(transform);
    }

    public Entity GetTransformedCopy(Matrix3d transform)
    {
        var copy = (Entity)Clone();
        copy.TransformCore(transform);
        return copy;
    }

    public void SetDatabaseDefaults() => SetDatabaseDefaults(HostApplicationServices.WorkingDatabase);

    /// <summary>Layer, colour, linetype, linetype scale and lineweight from the database's current settings (visibility is kept).</summary>
    public void SetDatabaseDefaults(Database db)
    {
        ArgumentNullException.ThrowIfNull(db);
        AssertWriteEnabled();
        layer = db.header.clayer.Target is LayerTableRecord current ? current.name : "0";
        // Colour, linetype, linetype scale and lineweight are fixed ByLayer values in this stub,
        // whatever the database holds; AutoCAD takes them from the database's current settings
        // (CECOLOR, CELTYPE, CELTSCALE, CELWEIGHT).
        color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        linetype = "ByLayer";
        linetypeScale = 1.0;
        lineWeight = LineWeight.ByLayer;
        OnDatabaseDefaults(db);
    }

    public void SetPropertiesFrom(Entity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        AssertWriteEnabled();
        layer = entity.layer;
        color = entity.color;
        linetype = entity.linetype;
        linetypeScale = entity.linetypeScale;
        lineWeight = entity.lineWeight;
        visible = entity.visible;
    }

    internal virtual void OnDatabaseDefaults(Database db)
    {
    }

    /// <summary>
    /// Entities that do not override this throw NotImplementedYet from TransformBy and
    /// GetTransformedCopy in this stub, whereas AutoCAD can transform any entity.
    /// </summary>
    internal virtual void TransformCore(Matrix3d transform) => throw new Exception(ErrorStatus.NotImplementedYet);

    /// <summary>Sub-objects (vertices, attributes) a non-resident copy carries until it is appended.</summary>
    internal virtual IEnumerable<DBObject> PendingParts => [];

    internal bool IsOnLockedLayer() => database?.FindLayer(layer).Target is LayerTableRecord { isLocked: true };

    internal void CheckLayerIn(Database db)
    {
        var id = db.FindLayer(layer);
        if (id.IsNull) throw new Exception(ErrorStatus.KeyNotFound, "Layer not found: " + layer);
        layer = ((LayerTableRecord)id.Target!).name;
    }

    /// <summary>Opens a sub-object for write in the transaction this entity was opened in, so an abort restores it too.</summary>
    internal void OpenPartForWrite(DBObject part)
    {
        if (database is null || part.database is null) return;
        var transaction = openedBy is { IsActive: true } ? openedBy : database.TransactionManager.TopTransaction;
        transaction?.OpenForWrite(part, true);
    }
}

/// <summary>
/// Empty in this stub: AutoCAD's abstract Curve carries members such as StartPoint, EndPoint and
/// GetDistAtPoint, and none of them exist here.
/// </summary>
public abstract class Curve : Entity
{
}

public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }

public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }

public enum AttachmentPoint
{
    TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6,
    BottomLeft = 7, BottomCenter = 8, BottomRight = 9, BaseLeft = 10, BaseCenter = 11, BaseRight = 12,
    BaseAlign = 13, BottomAlign = 14, MiddleAlign = 15, TopAlign = 16, BaseFit = 17, BottomFit = 18,
    MiddleFit = 19, TopFit = 20, BaseMid = 21, BottomMid = 22, MiddleMid = 23, TopMid = 24,
}

public enum LineSpacingStyle { AtLeast = 1, Exactly = 2 }

/// <summary>Character measures and planar placement shared by the text entities.</summary>
internal static class TextLayout
{
    /// <summary>A narrow character's advance, in fifths of the text height (0.6).</summary>
    internal const int NarrowAdvanceFifths = 3;

    internal static double Width(string text, double height, double widthFactor)
    {
        int wide = 0, narrow = 0;
        foreach (var c in text)
        {
            if (char.IsLowSurrogate(c)) continue;
            if (char.IsHighSurrogate(c) || IsWide(c)) wide++;
            else narrow++;
        }
        return (wide + narrow * NarrowAdvanceFifths / 5.0) * height * widthFactor;
    }

    internal static bool IsWide(char c) =>
        c is >= '\u1100' and <= '\u115F' or >= '\u2E80' and <= '\uA4CF' or >= '\uAC00' and <= '\uD7A3'
            or >= '\uF900' and <= '\uFAFF' or >= '\uFE30' and <= '\uFE4F' or >= '\uFF00' and <= '\uFF60'
            or >= '\uFFE0' and <= '\uFFE6';

    /// <summary>The point at (x, y) of a frame in the plane of normal, rotated by rotation about origin.</summary>
    internal static Point3d Place(Point3d origin, Vector3d normal, double rotation, double x, double y)
    {
        var xAxis = new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0).TransformBy(Matrix3d.PlaneToWorld(normal));
        var yAxis = normal.GetNormal().CrossProduct(xAxis);
        return origin + xAxis * x + yAxis * y;
    }

    internal static Extents3d Box(Point3d origin, Vector3d normal, double rotation, double minX, double minY, double maxX, double maxY)
        => Extents3d.Of([
            Place(origin, normal, rotation, minX, minY), Place(origin, normal, rotation, maxX, minY),
            Place(origin, normal, rotation, minX, maxY), Place(origin, normal, rotation, maxX, maxY)]);

    /// <summary>Normal, in-plane rotation and scale of a frame after a transform.</summary>
    internal static (Vector3d Normal, double Rotation, double Scale) Transform(Vector3d normal, double rotation, Matrix3d transform)
    {
        var xAxis = new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0).TransformBy(Matrix3d.PlaneToWorld(normal)).TransformBy(transform);
        var yAxis = normal.GetNormal().CrossProduct(new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0).TransformBy(Matrix3d.PlaneToWorld(normal))).TransformBy(transform);
        var newNormal = xAxis.CrossProduct(yAxis).GetNormal();
        var local = xAxis.TransformBy(Matrix3d.WorldToPlane(newNormal));
        return (newNormal, NormalizeAngle(Math.Atan2(local.Y, local.X)), xAxis.Length);
    }

    internal static double NormalizeAngle(double angle)
    {
        var value = angle % (2 * Math.PI);
        if (value < 0) value += 2 * Math.PI;
        return value >= 2 * Math.PI - 1e-12 ? 0 : value;
    }

    /// <summary>The %% control codes of single-line text: %%d degree, %%p plus/minus, %%c diameter, %%% percent; %%u/%%o toggles are dropped.</summary>
    internal static string Display(string text)
    {
        if (text.IndexOf("%%", StringComparison.Ordinal) < 0) return text;
        var result = new StringBuilder(text.Length);
        for (var index = 0; index < text.Length; index++)
        {
            if (text[index] == '%' && index + 2 < text.Length && text[index + 1] == '%')
            {
                var code = char.ToLowerInvariant(text[index + 2]);
                string? replacement = code switch { 'd' => "°", 'p' => "±", 'c' => "⌀", '%' => "%", 'u' or 'o' => string.Empty, _ => null };
                if (replacement is not null)
                {
                    result.Append(replacement);
                    index += 2;
                    continue;
                }
            }
            result.Append(text[index]);
        }
        return result.ToString();
    }

    /// <summary>MText contents without formatting codes; paragraphs (\P) become "\r\n".</summary>
    internal static string PlainMText(string contents)
    {
        var result = new StringBuilder(contents.Length);
        for (var index = 0; index < contents.Length; index++)
        {
            var c = contents[index];
            if (c is '{' or '}') continue;
            if (c != '\\' || index + 1 >= contents.Length)
            {
                result.Append(c);
                continue;
            }
            var code = contents[++index];
            switch (code)
            {
                case 'P':
                case 'N':
                    result.Append("\r\n");
                    break;
                case '\\':
                case '{':
                case '}':
                    result.Append(code);
                    break;
                case '~':
                    result.Append(' ');
                    break;
                case 'U' when index + 5 < contents.Length && contents[index + 1] == '+':
                    if (int.TryParse(contents.AsSpan(index + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code16))
                    {
                        result.Append((char)code16);
                        index += 5;
                    }
                    break;
                case 'S':
                {
                    var end = contents.IndexOf(';', index);
                    if (end < 0) end = contents.Length;
                    result.Append(contents[(index + 1)..end].Replace('^', '/').Replace('#', '/'));
                    index = end;
                    break;
                }
                case 'f' or 'F' or 'H' or 'W' or 'Q' or 'T' or 'A' or 'C' or 'c' or 'p':
                {
                    var end = contents.IndexOf(';', index);
                    index = end < 0 ? contents.Length : end;
                    break;
                }
                case 'L' or 'l' or 'O' or 'o' or 'K' or 'k' or 'X':
                    break;
                default:
                    result.Append(code);
                    break;
            }
        }
        return Display(result.ToString());
    }
}

public class DBText : Entity
{
    internal Point3d position;
    internal Point3d alignmentPoint;
    internal double height = 0.2;
    internal double rotation;
    internal double widthFactor = 1.0;
    internal double oblique;
    internal string textString = string.Empty;
    internal ObjectId textStyleId;
    internal TextHorizontalMode horizontalMode;
    internal TextVerticalMode verticalMode;
    internal bool isMirroredInX;
    internal bool isMirroredInY;
    internal Vector3d normal = Vector3d.ZAxis;
    internal double thickness;

    public DBText() { }

    public Point3d Position { get => position; set { AssertWriteEnabled(); position = value; } }
    public Point3d AlignmentPoint { get => alignmentPoint; set { AssertWriteEnabled(); alignmentPoint = value; } }
    public double Height { get => height; set { AssertWriteEnabled(); height = value; } }
    public double Rotation { get => rotation; set { AssertWriteEnabled(); rotation = TextLayout.NormalizeAngle(value); } }
    public double WidthFactor { get => widthFactor; set { AssertWriteEnabled(); widthFactor = value; } }
    public double Oblique { get => oblique; set { AssertWriteEnabled(); oblique = value; } }
    public string TextString { get => textString; set { AssertWriteEnabled(); textString = value ?? string.Empty; } }
    public TextHorizontalMode HorizontalMode { get => horizontalMode; set { AssertWriteEnabled(); horizontalMode = value; } }
    public TextVerticalMode VerticalMode { get => verticalMode; set { AssertWriteEnabled(); verticalMode = value; } }
    public bool IsMirroredInX { get => isMirroredInX; set { AssertWriteEnabled(); isMirroredInX = value; } }
    public bool IsMirroredInY { get => isMirroredInY; set { AssertWriteEnabled(); isMirroredInY = value; } }
    public Vector3d Normal { get => normal; set { AssertWriteEnabled(); normal = value.GetNormal(); } }
    public double Thickness { get => thickness; set { AssertWriteEnabled(); thickness = value; } }
    public bool IsDefaultAlignment => horizontalMode == TextHorizontalMode.TextLeft && verticalMode == TextVerticalMode.TextBase;

    public ObjectId TextStyleId
    {
        get => textStyleId.IsNull && database is not null ? database.header.textstyle : textStyleId;
        set { AssertWriteEnabled(); textStyleId = value.Target is TextStyleTableRecord ? value : throw new Exception(ErrorStatus.InvalidInput); }
    }

    public string TextStyleName
    {
        get => TextStyleId.Target is TextStyleTableRecord style ? style.name : string.Empty;
        set
        {
            AssertWriteEnabled();
            var db = database ?? HostApplicationServices.WorkingDatabase;
            var id = db.FindRecord(db.header.textStyleTable, value);
            textStyleId = id.IsNull ? throw new Exception(ErrorStatus.KeyNotFound, "Text style not found: " + value) : id;
        }
    }

    public override Matrix3d Ecs => Matrix3d.PlaneToWorld(normal);

    /// <summary>The text box from the insertion point (Position): baseline to height, as wide as the characters.</summary>
    public override Extents3d GeometricExtents
    {
        get
        {
            var text = TextLayout.Display(textString);
            if (text.Length == 0) throw new Exception(ErrorStatus.InvalidExtents);
            // The box always starts at Position and ignores Oblique and the mirror flags;
            // AutoCAD's extents follow the slanted or mirrored glyphs.
            return TextLayout.Box(position, normal, rotation, 0, 0, TextLayout.Width(text, height, widthFactor), height);
        }
    }

    /// <summary>Moves Position so the text sits at AlignmentPoint by its justification (left/base text keeps its Position).</summary>
    public void AdjustAlignment(Database alignmentDb)
    {
        AssertWriteEnabled();
        // Align and Fit text is left unchanged in this stub, and alignmentDb is ignored; AutoCAD
        // fits such text between Position and AlignmentPoint, changing the height for Align or the
        // width factor for Fit.
        if (IsDefaultAlignment || horizontalMode is TextHorizontalMode.TextAlign or TextHorizontalMode.TextFit) return;
        var width = TextLayout.Width(TextLayout.Display(textString), height, widthFactor);
        var dx = horizontalMode switch
        {
            TextHorizontalMode.TextCenter or TextHorizontalMode.TextMid => -width / 2,
            TextHorizontalMode.TextRight => -width,
            _ => 0,
        };
        var dy = horizontalMode == TextHorizontalMode.TextMid ? -height / 2 : verticalMode switch
        {
            TextVerticalMode.TextVerticalMid => -height / 2,
            TextVerticalMode.TextTop => -height,
            _ => 0,
        };
        position = TextLayout.Place(alignmentPoint, normal, rotation, dx, dy);
    }

    internal override void OnDatabaseDefaults(Database db) => textStyleId = db.header.textstyle;

    internal override void TransformCore(Matrix3d transform)
    {
        var (newNormal, newRotation, scale) = TextLayout.Transform(normal, rotation, transform);
        position = position.TransformBy(transform);
        alignmentPoint = alignmentPoint.TransformBy(transform);
        normal = newNormal;
        rotation = newRotation;
        height *= scale;
    }
}

/// <summary>
/// Only the tag and invisible fields exist in this stub; AutoCAD's AttributeReference exposes them
/// as public Tag and Invisible properties, which are absent here.
/// </summary>
public class AttributeReference : DBText
{
    internal string tag = string.Empty;
    internal bool invisible;

    public AttributeReference() { }
}

public class MText : Entity
{
    internal Point3d location;
    internal string contents = string.Empty;
    internal double textHeight = 0.2;
    internal double width;
    internal double rotation;
    internal AttachmentPoint attachment = AttachmentPoint.TopLeft;
    internal double lineSpacingFactor = 1.0;
    internal LineSpacingStyle lineSpacingStyle = LineSpacingStyle.AtLeast;
    internal ObjectId textStyleId;
    internal Vector3d normal = Vector3d.ZAxis;

    public MText() { }

    public Point3d Location { get => location; set { AssertWriteEnabled(); location = value; } }
    public string Contents { get => contents; set { AssertWriteEnabled(); contents = value ?? string.Empty; } }
    public string Text => TextLayout.PlainMText(contents);
    public double TextHeight { get => textHeight; set { AssertWriteEnabled(); textHeight = value; } }
    public double Width { get => width; set { AssertWriteEnabled(); width = value; } }
    public double Rotation { get => rotation; set { AssertWriteEnabled(); rotation = TextLayout.NormalizeAngle(value); } }
    public AttachmentPoint Attachment { get => attachment; set { AssertWriteEnabled(); attachment = value; } }
    public double LineSpacingFactor { get => lineSpacingFactor; set { AssertWriteEnabled(); lineSpacingFactor = value; } }
    public LineSpacingStyle LineSpacingStyle { get => lineSpacingStyle; set { AssertWriteEnabled(); lineSpacingStyle = value; } }
    public Vector3d Normal { get => normal; set { AssertWriteEnabled(); normal = value.GetNormal(); } }

    public ObjectId TextStyleId
    {
        get => textStyleId.IsNull && database is not null ? database.header.textstyle : textStyleId;
        set { AssertWriteEnabled(); textStyleId = value.Target is TextStyleTableRecord ? value : throw new Exception(ErrorStatus.InvalidInput); }
    }

    public string TextStyleName
    {
        get => TextStyleId.Target is TextStyleTableRecord style ? style.name : string.Empty;
        set
        {
            AssertWriteEnabled();
            var db = database ?? HostApplicationServices.WorkingDatabase;
            var id = db.FindRecord(db.header.textStyleTable, value);
            textStyleId = id.IsNull ? throw new Exception(ErrorStatus.KeyNotFound, "Text style not found: " + value) : id;
        }
    }

    /// <summary>Lines after wrapping at Width (no wrapping when Width is 0); paragraphs end at \P.</summary>
    internal List<string> Lines()
    {
        var widthFactor = LineWidthFactor;
        var lines = new List<string>();
        foreach (var paragraph in Text.Replace("\r\n", "\n").Split('\n'))
        {
            if (width <= 0)
            {
                lines.Add(paragraph);
                continue;
            }
            var line = new StringBuilder();
            foreach (var token in Tokens(paragraph))
            {
                var candidate = line + token;
                if (line.Length > 0 && TextLayout.Width(candidate.TrimEnd(), textHeight, widthFactor) > width + 1e-9)
                {
                    lines.Add(line.ToString().TrimEnd());
                    line.Clear();
                    line.Append(token.TrimStart());
                }
                else line.Append(token);
            }
            lines.Add(line.ToString().TrimEnd());
        }
        return lines;
    }

    /// <summary>Words with their trailing spaces; every wide (CJK) character is a break opportunity of its own.</summary>
    private static IEnumerable<string> Tokens(string paragraph)
    {
        var token = new StringBuilder();
        for (var index = 0; index < paragraph.Length; index++)
        {
            var c = paragraph[index];
            if (TextLayout.IsWide(c))
            {
                if (token.Length > 0) { yield return token.ToString(); token.Clear(); }
                yield return c.ToString();
                continue;
            }
            if (c != ' ' && token.Length > 0 && token[^1] == ' ')
            {
                yield return token.ToString();
                token.Clear();
            }
            token.Append(c);
        }
        if (token.Length > 0) yield return token.ToString();
    }

    private double LineWidthFactor => TextStyleId.Target is TextStyleTableRecord style && style.xScale > 0 ? style.xScale : 1.0;

    public double ActualWidth => Lines().Select(line => TextLayout.Width(line, textHeight, LineWidthFactor)).DefaultIfEmpty(0).Max();

    /// <summary>First line's height plus one line pitch (5/3 of the height times the spacing factor) per further line.</summary>
    public double ActualHeight
    {
        get
        {
            var count = Lines().Count;
            return count == 0 ? 0 : textHeight + (count - 1) * textHeight * 5.0 / 3.0 * lineSpacingFactor;
        }
    }

    public override Matrix3d Ecs => Matrix3d.PlaneToWorld(normal);

    public override Extents3d GeometricExtents
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Text)) throw new Exception(ErrorStatus.InvalidExtents);
            var (minX, minY, maxX, maxY) = Frame(ActualWidth);
            return TextLayout.Box(location, normal, rotation, minX, minY, maxX, maxY);
        }
    }

    /// <summary>The corners of the text frame (Width wide, or as wide as the text): top-left, top-right, bottom-left, bottom-right.</summary>
    public Point3dCollection GetBoundingPoints()
    {
        var (minX, minY, maxX, maxY) = Frame(width > 0 ? width : ActualWidth);
        return new Point3dCollection([
            TextLayout.Place(location, normal, rotation, minX, maxY), TextLayout.Place(location, normal, rotation, maxX, maxY),
            TextLayout.Place(location, normal, rotation, minX, minY), TextLayout.Place(location, normal, rotation, maxX, minY)]);
    }

    private (double, double, double, double) Frame(double frameWidth)
    {
        var height = ActualHeight;
        var column = ((int)attachment - 1) % 3;
        var row = ((int)attachment - 1) / 3;
        if ((int)attachment > 9) { column = 0; row = 2; }
        var minX = column switch { 1 => -frameWidth / 2, 2 => -frameWidth, _ => 0 };
        var minY = row switch { 0 => -height, 1 => -height / 2, _ => 0 };
        return (minX, minY, minX + frameWidth, minY + height);
    }

    internal override void TransformCore(Matrix3d transform)
    {
        var (newNormal, newRotation, scale) = TextLayout.Transform(normal, rotation, transform);
        location = location.TransformBy(transform);
        normal = newNormal;
        rotation = newRotation;
        textHeight *= scale;
        width *= scale;
    }
}
