// Stand-in for Autodesk.AutoCAD.GraphicsInterface (AutoCAD 2026 managed API): the drawable base,
// font descriptors and transient (non-database) graphics. The console host has no screen, so
// transients are only kept in the manager's list. Plain replacement, not Autodesk code.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.GraphicsInterface;

public abstract class Drawable : RXObject
{
}

public readonly struct FontDescriptor
{
    private readonly string? typeFace;
    private readonly bool bold;
    private readonly bool italic;
    private readonly int characterSet;
    private readonly int pitchAndFamily;

    public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily)
    {
        this.typeFace = typeFace;
        this.bold = bold;
        this.italic = italic;
        this.characterSet = characterSet;
        this.pitchAndFamily = pitchAndFamily;
    }

    public string TypeFace => typeFace ?? string.Empty;
    public bool Bold => bold;
    public bool Italic => italic;
    public int CharacterSet => characterSet;
    public int PitchAndFamily => pitchAndFamily;
}

public enum TransientDrawingMode
{
    DirectShortTerm = 0,
    DirectTopmost = 1,
    Highlight = 2,
    Main = 3,
    Contrast = 4,
    Sprite = 5,
    Max = 6,
}

public sealed class TransientManager
{
    private readonly List<(Drawable Drawable, TransientDrawingMode Mode, int SubMode, int[] Viewports)> _transients = new();

    private TransientManager() { }

    public static TransientManager CurrentTransientManager { get; } = new();

    public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers)
    {
        ArgumentNullException.ThrowIfNull(drawable);
        if (_transients.Any(item => ReferenceEquals(item.Drawable, drawable))) return false;
        _transients.Add((drawable, mode, subDrawingMode, viewportNumbers?.ToArray() ?? []));
        return true;
    }

    /// <summary>
    /// viewportNumbers is ignored in this stub, and the drawable is dropped from the list as a
    /// whole. AutoCAD erases the transient only from the viewports listed.
    /// </summary>
    public bool EraseTransient(Drawable drawable, IntegerCollection viewportNumbers)
        => _transients.RemoveAll(item => ReferenceEquals(item.Drawable, drawable)) > 0;
}
