// Stand-in for Autodesk.AutoCAD.Windows.PaletteSet of AutoCAD 2026: a named set of palettes
// (WPF visuals). AutoCAD docks it in its main window; the stand-in shows it in a plain WPF window
// (only possible where WPF runs, i.e. on Windows). Plain replacement, not Autodesk code.
using System.Drawing;
using System.Windows.Controls;
using System.Windows.Media;

namespace Autodesk.AutoCAD.Windows;

[Flags]
public enum DockSides { None = 0, Left = 0x1000, Right = 0x2000, Top = 0x4000, Bottom = 0x8000 }

[Flags]
public enum PaletteSetStyles
{
    ShowPropertiesMenu = 0x2, ShowAutoHideButton = 0x4, ShowCloseButton = 0x8, NameEditable = 0x10,
    Snappable = 0x20, ShowTabForSingle = 0x40, UsePaletteNameAsTitleForSingle = 0x80, NotifyOnCancel = 0x100,
    SingleRowDock = 0x200, SingleColDock = 0x400, PauseAutoRollupForChildModalDialog = 0x800,
}

public enum StateEventIndex { Hide = 0, Show = 1, ThemeChange = 2 }

public class PaletteSetStateEventArgs : EventArgs
{
    internal PaletteSetStateEventArgs(StateEventIndex newState) => NewState = newState;
    public StateEventIndex NewState { get; }
}

public delegate void PaletteSetStateEventHandler(object sender, PaletteSetStateEventArgs e);

public sealed class Palette
{
    internal Palette(PaletteSet paletteSet, string name, Visual visual)
    {
        PaletteSet = paletteSet;
        Name = name;
        Visual = visual;
    }

    public PaletteSet PaletteSet { get; }
    public string Name { get; set; }
    internal Visual Visual { get; }
}

public class PaletteSet
{
    private readonly List<Palette> _palettes = new();
    private System.Windows.Window? _window;
    private bool _visible;

    public PaletteSet(string name) : this(name, Guid.Empty) { }

    public PaletteSet(string name, Guid toolID) : this(name, string.Empty, toolID) { }

    public PaletteSet(string name, string cmd, Guid toolID)
    {
        Name = name;
        ToolId = toolID;
    }

    public event PaletteSetStateEventHandler? StateChanged;

    public string Name { get; set; }
    public Guid ToolId { get; }
    public int Count => _palettes.Count;
    public Palette this[int index] => _palettes[index];
    public Size Size { get; set; } = new(300, 600);
    public Size MinimumSize { get; set; } = new(150, 200);
    public DockSides DockEnabled { get; set; } = DockSides.Left | DockSides.Right;
    public DockSides Dock { get; set; } = DockSides.None;
    public PaletteSetStyles Style { get; set; } = PaletteSetStyles.ShowCloseButton;
    public bool KeepFocus { get; set; }

    public Palette AddVisual(string name, Visual control) => AddVisual(name, control, true);

    public Palette AddVisual(string name, Visual control, bool bResizeContentToPaletteSize)
    {
        ArgumentNullException.ThrowIfNull(control);
        var palette = new Palette(this, name, control);
        _palettes.Add(palette);
        if (_window is not null) _window.Content = BuildContent();
        return palette;
    }

    public void Activate(int index)
    {
        if (index < 0 || index >= _palettes.Count) throw new ArgumentOutOfRangeException(nameof(index));
        if (_window?.Content is TabControl tabs) tabs.SelectedIndex = index;
    }

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            if (value)
            {
                _window ??= CreateWindow();
                _window.Show();
            }
            else _window?.Hide();
            StateChanged?.Invoke(this, new PaletteSetStateEventArgs(value ? StateEventIndex.Show : StateEventIndex.Hide));
        }
    }

    public void Close()
    {
        Visible = false;
        _window?.Close();
        _window = null;
    }

    private System.Windows.Window CreateWindow()
    {
        var window = new System.Windows.Window
        {
            Title = Name,
            Width = Size.Width,
            Height = Size.Height,
            MinWidth = MinimumSize.Width,
            MinHeight = MinimumSize.Height,
            Content = BuildContent(),
            ShowInTaskbar = false,
        };
        window.Closing += (_, e) =>
        {
            // Closing the frame hides the palette set, as AutoCAD's close button does.
            e.Cancel = true;
            Visible = false;
        };
        return window;
    }

    private object? BuildContent()
    {
        foreach (var palette in _palettes) DetachFromParent(palette.Visual);
        if (_palettes.Count == 1 && (Style & PaletteSetStyles.ShowTabForSingle) == 0) return _palettes[0].Visual;
        var tabs = new TabControl();
        foreach (var palette in _palettes) tabs.Items.Add(new TabItem { Header = palette.Name, Content = palette.Visual });
        return tabs;
    }

    private static void DetachFromParent(Visual visual)
    {
        switch (System.Windows.LogicalTreeHelper.GetParent(visual))
        {
            case ContentControl parent: parent.Content = null; break;
        }
    }
}
