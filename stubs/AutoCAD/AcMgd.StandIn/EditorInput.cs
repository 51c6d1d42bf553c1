// Stand-in for Autodesk.AutoCAD.EditorInput of AutoCAD 2026: the command-line editor. Prompts are
// written to the console and answered from the host's input (see Host.cs):
//   selection  hexadecimal handles, an empty answer ends it;
//   point      "x,y[,z]";
//   keyword    the keyword;
//   string     the word (or the whole line when spaces are allowed).
// "*Cancel*" cancels a prompt. There is no screen: views are kept as values, regens draw nothing.
// Plain replacement, not Autodesk code.
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using AcMgd.StandIn;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.EditorInput;

public enum PromptStatus
{
    None = 5000,
    Modeless = 5027,
    Other = 5028,
    OK = 5100,
    Keyword = -5005,
    Cancel = -5002,
    Error = -5001,
}

public class PromptResult
{
    internal PromptResult(PromptStatus status, string stringResult)
    {
        Status = status;
        StringResult = stringResult;
    }

    public PromptStatus Status { get; }
    public string StringResult { get; }
    public override string ToString() => "(" + Status + "," + StringResult + ")";
}

public sealed class PromptPointResult : PromptResult
{
    internal PromptPointResult(PromptStatus status, Point3d value, string stringResult = "") : base(status, stringResult) => Value = value;
    public Point3d Value { get; }
}

public sealed class PromptSelectionResult : PromptResult
{
    internal PromptSelectionResult(PromptStatus status, SelectionSet? value) : base(status, string.Empty) => Value = value;
#nullable disable annotations
    public SelectionSet Value { get; }
#nullable restore

}

public sealed class Keyword
{
    internal Keyword(string globalName, string localName, string displayName)
    {
        GlobalName = globalName;
        LocalName = localName;
        DisplayName = displayName;
    }

    public string GlobalName { get; }
    public string LocalName { get; }
    public string DisplayName { get; }
}

public sealed class KeywordCollection : IEnumerable
{
    private readonly List<Keyword> _keywords = new();

    public int Count => _keywords.Count;
    public string Default { get; set; } = string.Empty;

    public void Add(string globalName) => Add(globalName, globalName, globalName);
    public void Add(string globalName, string localName) => Add(globalName, localName, localName);
    public void Add(string globalName, string localName, string displayName) => _keywords.Add(new Keyword(globalName, localName, displayName));
    public IEnumerator GetEnumerator() => _keywords.GetEnumerator();
    internal IReadOnlyList<Keyword> Items => _keywords;
}

public abstract class PromptOptions
{
    protected PromptOptions(string message) => Message = message ?? string.Empty;

    public string Message { get; set; }
    public KeywordCollection Keywords { get; } = new();

    /// <summary>The prompt as shown: the message, plus "[A/B] &lt;default&gt;:" when keywords are listed apart from it.</summary>
    internal virtual string Text
    {
        get
        {
            if (Keywords.Count == 0 || Message.Contains('[')) return Message;
            var text = Message.TrimEnd().TrimEnd(':') + " [" + string.Join("/", Keywords.Items.Select(item => item.DisplayName)) + "]";
            return text + (Keywords.Default.Length > 0 ? " <" + Keywords.Default + ">" : string.Empty) + ": ";
        }
    }
}

public sealed class PromptKeywordOptions : PromptOptions
{
    public PromptKeywordOptions(string message) : base(message) { }

    /// <summary>The message carries the keywords in brackets ("... [Yes(Y)/No(N)]"); globalKeywords names them, in order.</summary>
    public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords)
    {
        var globals = (globalKeywords ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var open = messageAndKeywords.LastIndexOf('[');
        var close = messageAndKeywords.LastIndexOf(']');
        var locals = open >= 0 && close > open ? messageAndKeywords[(open + 1)..close].Split('/') : [];
        for (var index = 0; index < globals.Length; index++)
            Keywords.Add(globals[index], index < locals.Length ? locals[index].Trim() : globals[index]);
    }

    public bool AllowNone { get; set; }
}

public sealed class PromptStringOptions : PromptOptions
{
    public PromptStringOptions(string message) : base(message) { }

    public bool AllowSpaces { get; set; }
    public string DefaultValue { get; set; } = string.Empty;
    public bool UseDefaultValue { get; set; }

    internal override string Text => UseDefaultValue && DefaultValue.Length > 0 ? Message.TrimEnd().TrimEnd(':') + " <" + DefaultValue + ">: " : Message;
}

public class PromptPointOptions : PromptOptions
{
    public PromptPointOptions(string message) : base(message) { }
}

public sealed class PromptCornerOptions : PromptOptions
{
    /// <summary>
    /// basePoint is ignored in this stub, so GetCorner reads a point exactly as GetPoint does; in
    /// AutoCAD it becomes the options' BasePoint, the fixed corner of the rectangle dragged while
    /// the user picks the other corner.
    /// </summary>
    public PromptCornerOptions(string message, Point3d basePoint) : base(message) { }
}

public sealed class PromptSelectionOptions
{
    public string MessageForAdding { get; set; } = string.Empty;
    public bool RejectObjectsOnLockedLayers { get; set; }
}

public sealed class SelectionFilter
{
    private readonly TypedValue[] _values;

    public SelectionFilter(TypedValue[] value) => _values = value?.ToArray() ?? [];

    public TypedValue[] GetFilter() => _values.ToArray();
}

public sealed class SelectedObject
{
    internal SelectedObject(ObjectId objectId) => ObjectId = objectId;
    public ObjectId ObjectId { get; }
}

public sealed class SelectionSet : IEnumerable
{
    private readonly ObjectId[] _ids;

    private SelectionSet(ObjectId[] ids) => _ids = ids;

    public int Count => _ids.Length;

    public static SelectionSet FromObjectIds(ObjectId[] ids) => new(ids?.Distinct().ToArray() ?? []);

    public ObjectId[] GetObjectIds() => _ids.ToArray();

    public IEnumerator GetEnumerator() => _ids.Select(id => new SelectedObject(id)).GetEnumerator();
}

public sealed class Editor
{
    private ObjectId[] _implied = [];
    private readonly ViewTableRecord _view = new();

    internal Editor(Document document) => Document = document;

    public Document Document { get; }

    /// <summary>
    /// Only stored in this stub, whereas setting it in AutoCAD makes the matrix the drawing's
    /// current UCS.
    /// </summary>
    public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

    public void WriteMessage(string message) => HostInput.Write(message ?? string.Empty);

    public void WriteMessage(string message, params object[] parameter) => HostInput.Write(string.Format(CultureInfo.CurrentCulture, message, parameter));

    public PromptResult GetString(PromptStringOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var answer = options.AllowSpaces ? HostInput.ReadLine(options.Text) : HostInput.ReadWord(options.Text);
        if (answer is not string text || IsCancel(text)) return new PromptResult(PromptStatus.Cancel, string.Empty);
        if (text.Length == 0 && options.UseDefaultValue) text = options.DefaultValue;
        return new PromptResult(PromptStatus.OK, text);
    }

    public PromptResult GetKeywords(PromptKeywordOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        while (true)
        {
            if (HostInput.ReadWord(options.Text) is not string text || IsCancel(text)) return new PromptResult(PromptStatus.Cancel, string.Empty);
            if (text.Length == 0)
            {
                if (options.AllowNone) return new PromptResult(PromptStatus.None, string.Empty);
                if (options.Keywords.Default.Length > 0) return new PromptResult(PromptStatus.OK, options.Keywords.Default);
                continue;
            }
            var keyword = MatchKeyword(options.Keywords.Items, text);
            if (keyword is not null) return new PromptResult(PromptStatus.OK, keyword.GlobalName);
            WriteMessage("\nInvalid option keyword.");
        }
    }

    public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

    public PromptPointResult GetPoint(PromptPointOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        return ReadPoint(options.Text, options.Keywords.Items);
    }

    public PromptPointResult GetCorner(PromptCornerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        return ReadPoint(options.Text, options.Keywords.Items);
    }

    public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);

    public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);

    public PromptSelectionResult GetSelection(SelectionFilter filter) => GetSelection(new PromptSelectionOptions(), filter);

    public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter? filter)
    {
        ArgumentNullException.ThrowIfNull(options);
        var prompt = options.MessageForAdding.Length > 0 ? options.MessageForAdding : "\nSelect objects: ";
        var picked = new List<ObjectId>();
        while (true)
        {
            var answer = HostInput.ReadWord(prompt);
            if (answer is null) break;
            if (answer is string cancel && IsCancel(cancel)) return new PromptSelectionResult(PromptStatus.Cancel, null);
            if (answer is string { Length: 0 }) break;
            var found = answer is SelectionSet given ? given.GetObjectIds() : Pick((string)answer);
            var accepted = found.Where(id => Accepts(id, filter, options.RejectObjectsOnLockedLayers) && !picked.Contains(id)).ToList();
            picked.AddRange(accepted);
            WriteMessage("\n" + accepted.Count + " found");
        }
        if (picked.Count == 0) return new PromptSelectionResult(PromptStatus.Error, null);
        return new PromptSelectionResult(PromptStatus.OK, SelectionSet.FromObjectIds(picked.ToArray()));
    }

    /// <summary>The pick-first set (objects selected before the command), if any is left.</summary>
    public PromptSelectionResult SelectImplied()
    {
        var ids = _implied.Where(id => id.IsValid && !id.IsErased).ToArray();
        return ids.Length == 0
            ? new PromptSelectionResult(PromptStatus.Error, null)
            : new PromptSelectionResult(PromptStatus.OK, SelectionSet.FromObjectIds(ids));
    }

    public void SetImpliedSelection(ObjectId[] selectedObjects) => _implied = selectedObjects?.ToArray() ?? [];

    internal void ClearImpliedSelection() => _implied = [];

    public ViewTableRecord GetCurrentView() => new()
    {
        centerPoint = _view.centerPoint, height = _view.height, width = _view.width,
        target = _view.target, viewDirection = _view.viewDirection, viewTwist = _view.viewTwist,
    };

    public void SetCurrentView(ViewTableRecord value)
    {
        ArgumentNullException.ThrowIfNull(value);
        _view.centerPoint = value.centerPoint;
        _view.height = value.height;
        _view.width = value.width;
        _view.target = value.target;
        _view.viewDirection = value.viewDirection;
        _view.viewTwist = value.viewTwist;
    }

    /// <summary>The console host has no display to regenerate.</summary>
    public void Regen()
    {
    }

    /// <summary>The console host has no display to update.</summary>
    public void UpdateScreen()
    {
    }

    /// <summary>Runs a command now; the other arguments answer its prompts in order ("" is Enter).</summary>
    public void Command(params object[] parameter)
    {
        if (parameter is null || parameter.Length == 0) return;
        var name = Convert.ToString(parameter[0], CultureInfo.InvariantCulture) ?? string.Empty;
        var entry = CommandTable.Find(name) ?? throw new Exception(ErrorStatus.InvalidInput, "Unknown command \"" + name.TrimStart('_', '.') + "\".");
        using (HostInput.PushArguments(parameter.Skip(1).Select(Answer)))
            CommandTable.Run(Document, entry);
    }

    private static object? Answer(object? value) => value switch
    {
        null => string.Empty,
        string or SelectionSet => value,
        Point3d point => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", point.X, point.Y, point.Z),
        ObjectId id => id.Handle.ToString(),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    private PromptPointResult ReadPoint(string prompt, IReadOnlyList<Keyword> keywords)
    {
        while (true)
        {
            if (HostInput.ReadWord(prompt) is not string text || IsCancel(text)) return new PromptPointResult(PromptStatus.Cancel, Point3d.Origin);
            if (text.Length == 0) continue;
            var keyword = MatchKeyword(keywords, text);
            if (keyword is not null) return new PromptPointResult(PromptStatus.Keyword, Point3d.Origin, keyword.GlobalName);
            // Only an absolute "x,y" or "x,y,z" with invariant-culture numbers is accepted here,
            // and a missing z stays 0. AutoCAD also takes relative "@dx,dy" and polar
            // "distance<angle" input, which this stub reports as an invalid point before prompting
            // again.
            var parts = text.Split(',');
            var values = new double[3];
            if (parts.Length is 2 or 3 && parts.Select((part, index) => double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out values[index])).All(ok => ok))
                return new PromptPointResult(PromptStatus.OK, new Point3d(values[0], values[1], values[2]));
            WriteMessage("\nInvalid point.");
        }
    }

    /// <summary>
    /// Only a full global or local name is matched, ignoring case. AutoCAD also accepts a keyword's
    /// shortcut, marked by its capital letters (Y for Yes), which this stub rejects as an invalid
    /// option keyword.
    /// </summary>
    private static Keyword? MatchKeyword(IReadOnlyList<Keyword> keywords, string text)
        => keywords.FirstOrDefault(item => string.Equals(item.GlobalName, text, StringComparison.OrdinalIgnoreCase)
            || string.Equals(item.LocalName, text, StringComparison.OrdinalIgnoreCase));

    private static bool IsCancel(string text) => HostInput.CancelWords.Contains(text, StringComparer.OrdinalIgnoreCase);

    private ObjectId[] Pick(string text)
    {
        var database = Document.Database;
        var result = new List<ObjectId>();
        foreach (var part in text.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (long.TryParse(part, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var handle)
                && database.TryGetObjectId(new Handle(handle), out var id) && id.Target is Entity { erased: false })
                result.Add(id);
            else WriteMessage("\n*Invalid selection*: " + part);
        }
        return result.ToArray();
    }

    /// <summary>Filters by DXF object name (code 0) and layer (code 8), with AutoCAD wildcards (* ? and comma lists).</summary>
    private static bool Accepts(ObjectId id, SelectionFilter? filter, bool rejectLocked)
    {
        if (id.Target is not Entity entity) return false;
        if (rejectLocked && entity.IsOnLockedLayer()) return false;
        foreach (var value in filter?.GetFilter() ?? [])
        {
            var pattern = Convert.ToString(value.Value, CultureInfo.InvariantCulture) ?? string.Empty;
            var matches = value.TypeCode switch
            {
                0 => WildMatch(DxfName(entity), pattern),
                8 => WildMatch(entity.layer, pattern),
                _ => throw new Exception(ErrorStatus.NotImplementedYet, "The stand-in filters selections by DXF codes 0 and 8 only."),
            };
            if (!matches) return false;
        }
        return true;
    }

    /// <summary>
    /// For any entity class not listed, the upper-cased class name is used. AutoCAD matches a
    /// filter against the DXF name, which can differ from the class name (a DBPoint is POINT), so
    /// such filters can behave differently here.
    /// </summary>
    private static string DxfName(Entity entity) => entity switch
    {
        AttributeReference => "ATTRIB",
        DBText => "TEXT",
        MText => "MTEXT",
        Dimension => "DIMENSION",
        Table => "ACAD_TABLE",
        BlockReference => "INSERT",
        Line => "LINE",
        Arc => "ARC",
        Circle => "CIRCLE",
        Ellipse => "ELLIPSE",
        Polyline => "LWPOLYLINE",
        Polyline2d => "POLYLINE",
        Vertex2d => "VERTEX",
        Hatch => "HATCH",
        _ => entity.GetType().Name.ToUpperInvariant(),
    };

    /// <summary>
    /// Only * and ? become regex wildcards, and a comma separates alternatives. The other AutoCAD
    /// wildcard characters (# @ . ~ [ ] and the backquote escape) match themselves literally in
    /// this stub.
    /// </summary>
    private static bool WildMatch(string value, string pattern)
        => pattern.Split(',').Any(item => Regex.IsMatch(value, "^" + Regex.Escape(item.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase));
}
