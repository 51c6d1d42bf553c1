// Stand-in for Autodesk.AutoCAD.Windows.PaletteSet of AutoCAD 2026: a named set of palettes
// (WPF visuals). AutoCAD docks it in its main window; the stand-in shows it in a plain WPF window
// (only possible where WPF runs, i.e. on Windows). Plain replacement, not Autodesk code.
using System.Windows.Controls;
using System.Windows.Media;

namespace Autodesk.AutoCAD.Windows;

public sealed class Palette
{
    internal Palette(string name, Visual visual)
    {
        Name = name;
        Visual = visual;
    }

    public string Name { get; set; }
    internal Visual Visual { get; }
}

public class PaletteSet
{
    private readonly List<Palette> _palettes = new();
    private System.Windows.Window? _window;
    private bool _visible;

    public PaletteSet(string name, Guid toolID) : this(name, string.Empty, toolID) { }

    public PaletteSet(string name, string cmd, Guid toolID)
    {
        Name = name;
    }

    public string Name { get; set; }

    public Palette AddVisual(string name, Visual control) => AddVisual(name, control, true);

    public Palette AddVisual(string name, Visual control, bool bResizeContentToPaletteSize)
    {
        ArgumentNullException.ThrowIfNull(control);
        var palette = new Palette(name, control);
        _palettes.Add(palette);
        if (_window is not null) _window.Content = BuildContent();
        return palette;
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
        }
    }

    private System.Windows.Window CreateWindow()
    {
        var window = new System.Windows.Window
        {
            Title = Name,
            Width = 300,
            Height = 600,
            MinWidth = 150,
            MinHeight = 200,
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
        if (_palettes.Count == 1) return _palettes[0].Visual;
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
