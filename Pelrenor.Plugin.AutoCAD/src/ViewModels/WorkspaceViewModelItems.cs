namespace Pelrenor.Plugin.AutoCAD.ViewModels;

/// <summary>
/// One glossary file in the workspace's drawer lists (attached or library).
/// </summary>
public sealed record GlossaryDrawerItem
{
    public string FilePath { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public int TermCount { get; init; }
    public bool IsGlobal { get; init; }

    public override string ToString() => DisplayName;
}

/// <summary>
/// A CSV file found in the glossary folder; IsSelected marks it as attached to the drawing.
/// </summary>
public sealed class GlossaryFileInfo
{
    public string FilePath { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public bool IsSelected { get; set; }
    public int TermCount { get; init; }
}

/// <summary>
/// One QA line of the detail drawer; Color is a hex brush string.
/// </summary>
public sealed record DetailQaItem(string Label, string Code, string Message, string Color);
