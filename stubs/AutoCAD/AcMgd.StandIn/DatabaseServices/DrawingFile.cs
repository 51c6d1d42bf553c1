// Stand-in for the DWG reader/writer of AutoCAD 2026: a drawing is saved as plain, indented JSON
// (UTF-8), not as DWG. Layout:
//   { "format": "acad-standin-drawing", "version": 1,
//     "header": { "handseed": 47, "blockTable": "1", ..., "clayer": "A", "tileMode": true, ... },
//     "objects": [ { "type": "DBText", "handle": "2A", "ownerId": "1F", "layer": "0",
//                    "position": [0, 0, 0], "textString": "...", ... }, ... ] }
// Each object's keys are its state fields; handles (and references to objects) are hexadecimal
// strings; points and vectors are [x, y, z]; colours "BYLAYER", "BYBLOCK", "7" or "r,g,b".
// A file may begin with the line "AC1032" (the DWG version string a real DWG starts with).
// A hand-written file may leave out the header (a new drawing's tables are then created first),
// any handle (one is assigned), an entity's ownerId (model space) and any field (its default).
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// Saves and loads a whole Database as JSON rather than as AutoCAD's binary DWG, by reflection over
/// each object's state fields. Write emits every non-erased object in handle order, followed by the
/// header fields. Read first creates all objects so that handle references can resolve. It then
/// fills in their fields, raises handseed above the largest handle, and finally attaches objects
/// whose owner a hand-written file left out.
/// </summary>
internal static class DrawingFile
{
    internal const string Format = "acad-standin-drawing";

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static readonly Dictionary<string, Type> ObjectTypes = typeof(DBObject).Assembly.GetTypes()
        .Where(type => typeof(DBObject).IsAssignableFrom(type) && !type.IsAbstract)
        .ToDictionary(type => type.Name, StringComparer.Ordinal);

    internal static void Write(Database database, string path)
    {
        var objects = new JsonArray();
        foreach (var value in database.Objects.Where(item => !item.erased).OrderBy(item => item.handle))
        {
            var record = new JsonObject
            {
                ["type"] = value.GetType().Name,
                ["handle"] = value.handle.ToString("X", CultureInfo.InvariantCulture),
            };
            foreach (var field in DBObject.StateFields(value.GetType()))
                if (field.Name != nameof(DBObject.erased)) record[Key(field)] = WriteValue(field.GetValue(value), field.FieldType);
            objects.Add(record);
        }
        var root = new JsonObject
        {
            ["format"] = Format,
            ["version"] = 1,
            ["header"] = WriteFields(database.header),
            ["objects"] = objects,
        };
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // Saved drawings begin with the DWG version line, as a real DWG begins with its version string.
        File.WriteAllText(path, "AC1032\n" + root.ToJsonString(Indented) + "\n", new UTF8Encoding(false));
    }

    internal static void Read(Database database, string path)
    {
        var bytes = File.ReadAllBytes(path);
        // A file may start with a DWG version line ("AC1032") before its JSON, as a real DWG starts
        // with its version string; what follows must still be a stand-in drawing.
        if (bytes.Length > 7 && bytes.AsSpan(0, 7).SequenceEqual("AC1032\n"u8))
            bytes = bytes[7..];
        if (bytes.Length >= 4 && bytes[0] == 'A' && bytes[1] == 'C' && bytes[2] == '1')
            throw new Exception(ErrorStatus.InvalidDwgVersion, "This is a real DWG file; the AutoCAD stand-in reads only its own plain drawing files (" + Format + ").");
        JsonObject root;
        try
        {
            root = JsonNode.Parse(bytes, documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })?.AsObject()
                ?? throw new Exception(ErrorStatus.BadDwgHeader);
        }
        catch (JsonException error)
        {
            throw new Exception(ErrorStatus.BadDwgHeader, "Not a stand-in drawing file: " + error.Message);
        }
        if (root["format"]?.GetValue<string>() != Format) throw new Exception(ErrorStatus.BadDwgHeader, "Not a stand-in drawing file (format must be \"" + Format + "\").");
        var header = root["header"] as JsonObject;
        var records = (root["objects"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        using var edit = database.InternalEdit();
        if (header?["blockTable"] is null) database.BuildDefaultDrawing();

        // 1. create every object under its handle, so that references can be resolved in step 2
        var created = new List<(DBObject Value, JsonObject Record)>();
        foreach (var record in records.Where(item => item["handle"] is not null))
            created.Add((Register(database, record, ParseHandle(record["handle"]!.GetValue<string>())), record));
        foreach (var record in records.Where(item => item["handle"] is null))
            created.Add((Register(database, record, 0), record));

        // 2. fields
        if (header is not null) ReadFields(database.header, header, database);
        foreach (var (value, record) in created)
            foreach (var field in DBObject.StateFields(value.GetType()))
                if (record.TryGetPropertyValue(Key(field), out var node))
                    field.SetValue(value, ReadValue(node, field.FieldType, database));
        database.header.handseed = Math.Max(database.header.handseed, database.Objects.Max(item => item.handle) + 1);

        // 3. ownership a hand-written file may leave implicit
        foreach (var (value, _) in created) Attach(database, value);
    }

    private static DBObject Register(Database database, JsonObject record, long handle)
    {
        var typeName = record["type"]?.GetValue<string>() ?? throw new Exception(ErrorStatus.BadDwgHeader, "An object has no type.");
        if (!ObjectTypes.TryGetValue(typeName, out var type)) throw new Exception(ErrorStatus.BadDwgHeader, "Unknown object type: " + typeName);
        var value = (DBObject)Activator.CreateInstance(type, nonPublic: true)!;
        database.AddObject(value, ObjectId.Null, handle);
        return value;
    }

    private static void Attach(Database database, DBObject value)
    {
        var header = database.header;
        switch (value)
        {
            case SymbolTableRecord record when record.ownerId.IsNull:
                record.ownerId = record switch
                {
                    BlockTableRecord => header.blockTable,
                    LayerTableRecord => header.layerTable,
                    TextStyleTableRecord => header.textStyleTable,
                    LinetypeTableRecord => header.linetypeTable,
                    _ => ObjectId.Null,
                };
                break;
            case Vertex2d or AttributeReference when value.ownerId.IsNull:
                throw new Exception(ErrorStatus.BadDwgHeader, value.GetType().Name + " " + value.Handle + " needs its ownerId.");
            case Entity when value.ownerId.IsNull:
                value.ownerId = database.FindBlock(BlockTableRecord.ModelSpace);
                break;
        }
        switch (value.ownerId.Target, value)
        {
            case (SymbolTable table, SymbolTableRecord) when !table.records.Contains(value.ObjectId):
                table.records.Add(value.ObjectId);
                break;
            case (BlockTableRecord block, Entity) when !block.entities.Contains(value.ObjectId):
                block.entities.Add(value.ObjectId);
                break;
            case (Polyline2d polyline, Vertex2d) when !polyline.vertices.Contains(value.ObjectId):
                polyline.vertices.Add(value.ObjectId);
                break;
            case (BlockReference reference, AttributeReference) when !reference.attributes.Contains(value.ObjectId):
                reference.attributes.Add(value.ObjectId);
                break;
        }
        if (value is Entity entity && database.FindLayer(entity.layer).IsNull)
            throw new Exception(ErrorStatus.BadDwgHeader, "Entity " + value.Handle + " is on a missing layer: " + entity.layer);
    }

    private static string Key(FieldInfo field) => field.Name.TrimStart('_');

    private static long ParseHandle(string text) => long.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    private static JsonObject WriteFields(object value)
    {
        var result = new JsonObject();
        foreach (var field in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            if (!field.IsDefined(typeof(RuntimeOnlyAttribute), false)) result[Key(field)] = WriteValue(field.GetValue(value), field.FieldType);
        return result;
    }

    private static void ReadFields(object target, JsonObject record, Database database)
    {
        foreach (var field in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            if (!field.IsDefined(typeof(RuntimeOnlyAttribute), false) && record.TryGetPropertyValue(Key(field), out var node))
                field.SetValue(target, ReadValue(node, field.FieldType, database));
    }

    private static JsonNode? WriteValue(object? value, Type type)
    {
        switch (value)
        {
            case null: return null;
            case string text: return JsonValue.Create(text);
            case bool flag: return JsonValue.Create(flag);
            case double number: return double.IsFinite(number) ? JsonValue.Create(number) : JsonValue.Create(number.ToString("R", CultureInfo.InvariantCulture));
            case byte or short or int or long: return JsonValue.Create(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            case Enum: return JsonValue.Create(value.ToString());
            case Point3d p: return new JsonArray(p.X, p.Y, p.Z);
            case Vector3d v: return new JsonArray(v.X, v.Y, v.Z);
            case Scale3d s: return new JsonArray(s.X, s.Y, s.Z);
            case Point2d p: return new JsonArray(p.X, p.Y);
            case ObjectId id: return id.IsNull ? null : JsonValue.Create(id.Handle.ToString());
            case Color color: return JsonValue.Create(color.ToString());
            case byte[] bytes: return JsonValue.Create(Convert.ToBase64String(bytes));
            case TypedValue typed:
            {
                var (tag, data) = typed.Value switch
                {
                    null => ("none", (JsonNode?)null),
                    string text => ("string", JsonValue.Create(text)),
                    short number => ("int16", JsonValue.Create(number)),
                    int number => ("int32", JsonValue.Create(number)),
                    long number => ("int64", JsonValue.Create(number)),
                    double number => ("real", WriteValue(number, typeof(double))),
                    bool flag => ("bool", JsonValue.Create(flag)),
                    byte[] bytes => ("binary", JsonValue.Create(Convert.ToBase64String(bytes))),
                    Point3d point => ("point", WriteValue(point, typeof(Point3d))),
                    ObjectId id => ("id", WriteValue(id, typeof(ObjectId))),
                    Handle handle => ("handle", JsonValue.Create(handle.ToString())),
                    _ => throw new Exception(ErrorStatus.InvalidInput, "Cannot save a value of type " + typed.Value.GetType().Name),
                };
                return new JsonObject { ["code"] = typed.TypeCode, ["type"] = tag, ["value"] = data };
            }
            case System.Collections.IList list:
            {
                var elementType = type.IsArray ? type.GetElementType()! : type.GetGenericArguments()[0];
                var array = new JsonArray();
                foreach (var item in list) array.Add(WriteValue(item, elementType));
                return array;
            }
            default:
                return WriteFields(value);
        }
    }

    private static object? ReadValue(JsonNode? node, Type type, Database database)
    {
        if (node is null) return type == typeof(ObjectId) ? ObjectId.Null : type.IsValueType ? Activator.CreateInstance(type) : null;
        if (type == typeof(string)) return node.GetValue<string>();
        if (type == typeof(bool)) return node.GetValue<bool>();
        if (type == typeof(double)) return node.GetValueKind() == JsonValueKind.String ? double.Parse(node.GetValue<string>(), CultureInfo.InvariantCulture) : node.GetValue<double>();
        if (type == typeof(byte) || type == typeof(short) || type == typeof(int) || type == typeof(long))
            return Convert.ChangeType(node.GetValue<long>(), type, CultureInfo.InvariantCulture);
        if (type.IsEnum) return node.GetValueKind() == JsonValueKind.Number ? Enum.ToObject(type, node.GetValue<long>()) : Enum.Parse(type, node.GetValue<string>(), true);
        if (type == typeof(Point3d)) { var a = Numbers(node, 3); return new Point3d(a[0], a[1], a[2]); }
        if (type == typeof(Vector3d)) { var a = Numbers(node, 3); return new Vector3d(a[0], a[1], a[2]); }
        if (type == typeof(Scale3d)) { var a = Numbers(node, 3); return new Scale3d(a[0], a[1], a[2]); }
        if (type == typeof(Point2d)) { var a = Numbers(node, 2); return new Point2d(a[0], a[1]); }
        if (type == typeof(ObjectId))
        {
            var handle = ParseHandle(node.GetValue<string>());
            return database.Lookup(handle) is null ? ObjectId.Null : new ObjectId(database, handle);
        }
        if (type == typeof(Color)) return Color.Parse(node.GetValue<string>());
        if (type == typeof(byte[])) return Convert.FromBase64String(node.GetValue<string>());
        if (type == typeof(TypedValue)) return ReadTypedValue(node.AsObject(), database);
        if (type.IsArray)
        {
            var items = node.AsArray().Select(item => ReadValue(item, type.GetElementType()!, database)).ToList();
            var array = Array.CreateInstance(type.GetElementType()!, items.Count);
            for (var index = 0; index < items.Count; index++) array.SetValue(items[index], index);
            return array;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            var list = (System.Collections.IList)Activator.CreateInstance(type)!;
            foreach (var item in node.AsArray())
            {
                var value = ReadValue(item, type.GetGenericArguments()[0], database);
                if (value is ObjectId { IsNull: true }) continue;
                list.Add(value);
            }
            return list;
        }
        var result = Activator.CreateInstance(type, nonPublic: true)!;
        ReadFields(result, node.AsObject(), database);
        return result;
    }

    private static TypedValue ReadTypedValue(JsonObject node, Database database)
    {
        var code = node["code"]!.GetValue<int>();
        var data = node["value"];
        object? value = node["type"]?.GetValue<string>() switch
        {
            "none" or null => null,
            "string" => data!.GetValue<string>(),
            "int16" => (short)data!.GetValue<int>(),
            "int32" => data!.GetValue<int>(),
            "int64" => data!.GetValue<long>(),
            "real" => ReadValue(data, typeof(double), database),
            "bool" => data!.GetValue<bool>(),
            "binary" => Convert.FromBase64String(data!.GetValue<string>()),
            "point" => ReadValue(data, typeof(Point3d), database),
            "id" => ReadValue(data, typeof(ObjectId), database),
            "handle" => new Handle(ParseHandle(data!.GetValue<string>())),
            var other => throw new Exception(ErrorStatus.BadDwgHeader, "Unknown value type: " + other),
        };
        return new TypedValue(code, value);
    }

    private static double[] Numbers(JsonNode node, int count)
    {
        var values = node.AsArray().Select(item => ReadValue(item, typeof(double), null!) is double number ? number : 0).ToList();
        while (values.Count < count) values.Add(0);
        return values.ToArray();
    }
}
