/*
 * Holds the workspace editor's saved preferences: a maintenance glossary path, the auto-locate
 * switch and a nested set of keyboard shortcut strings. Attributes fix the JSON keys as snake_case
 * names. Because the properties are init-only with initializers, a key missing from the file keeps
 * its default when loaded.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using Serilog;
using Pelrenor.Contracts.Local;
using Pelrenor.Contracts.Pipe;
namespace Pelrenor.Plugin.AutoCAD.ViewModels;
internal sealed record WorkspaceEditorPreferences
{
    [JsonPropertyName("maintenance_glossary_path")]
    public string MaintenanceGlossaryPath { get; init; } = string.Empty;

    [JsonPropertyName("auto_locate_enabled")]
    public bool AutoLocateEnabled { get; init; }

    [JsonPropertyName("shortcuts")]
    public WorkspaceEditorShortcutSettings Shortcuts { get; init; } = new();
}

internal sealed record WorkspaceEditorShortcutSettings
{
    [JsonPropertyName("translate_current_row")]
    public string TranslateCurrentRow { get; init; } = "Ctrl+Alt+Enter";

    [JsonPropertyName("insert_glossary_at_caret")]
    public string InsertGlossaryAtCaret { get; init; } = "Ctrl+Alt+T";

    [JsonPropertyName("save_current_row_to_glossary")]
    public string SaveCurrentRowToGlossary { get; init; } = "Ctrl+Shift+T";

    [JsonPropertyName("save_workspace")]
    public string SaveWorkspace { get; init; } = "Ctrl+S";

    [JsonPropertyName("commit_and_move_next")]
    public string CommitAndMoveNext { get; init; } = "Ctrl+Enter";

    [JsonPropertyName("copy_source_to_target")]
    public string CopySourceToTarget { get; init; } = "Ctrl+D";

    [JsonPropertyName("toggle_auto_locate")]
    public string ToggleAutoLocate { get; init; } = "Ctrl+G";

    /// <summary>
    /// Yields seven pairs in a fixed order, each made of a display label and its binding. A
    /// shortcut property not yielded here is left out of any list built from these pairs.
    /// </summary>
    public IEnumerable<(string Label, string Binding)> Entries()
    {
        yield return ("翻译当前翻译项", TranslateCurrentRow);
        yield return ("插入术语到光标", InsertGlossaryAtCaret);
        yield return ("收录当前翻译项到术语表", SaveCurrentRowToGlossary);
        yield return ("保存工作区", SaveWorkspace);
        yield return ("提交并进入下一翻译项", CommitAndMoveNext);
        yield return ("复制原文到译文", CopySourceToTarget);
        yield return ("切换持续定位", ToggleAutoLocate);
    }
}
