/*
 * A dialog lets the user pick one keyboard gesture string for each of seven workspace editor
 * actions. Each combo box lists that action's current gesture ahead of a fixed set of choices.
 * Reset only changes the selections. Save rebuilds a settings object from the boxes and refuses it
 * while any gesture is shared by more than one action. Result holds the settings passed in until a
 * conflict-free Save replaces it.
 */
using System;
using System.Linq;
using System.Windows;
using Pelrenor.Plugin.AutoCAD.ViewModels;

namespace Pelrenor.Plugin.AutoCAD.UI;

internal partial class WorkspaceEditorShortcutSettingsWindow : Window
{
    /// <summary>
    /// Fixed choices offered in every box; a custom gesture outside this list still shows because
    /// each box puts its current value first.
    /// </summary>
    private static readonly string[] AvailableGestures =
    {
        "Ctrl+Alt+Enter",
        "Ctrl+Shift+Enter",
        "Ctrl+Enter",
        "Alt+Enter",
        "Ctrl+Alt+T",
        "Ctrl+Shift+T",
        "Ctrl+Alt+G",
        "Ctrl+Shift+G",
        "Ctrl+S",
        "Ctrl+D",
        "Ctrl+G",
        "F6",
        "F7",
        "F8",
        "F9",
        "F10"
    };

    public WorkspaceEditorShortcutSettingsWindow(WorkspaceEditorShortcutSettings current)
    {
        InitializeComponent();
        // A null argument falls back to fresh defaults, so Result is never null even when the
        // dialog is cancelled.
        Result = current ?? new WorkspaceEditorShortcutSettings();
        InitializeBox(TranslateCurrentRowBox, Result.TranslateCurrentRow);
        InitializeBox(InsertGlossaryBox, Result.InsertGlossaryAtCaret);
        InitializeBox(SaveGlossaryBox, Result.SaveCurrentRowToGlossary);
        InitializeBox(SaveWorkspaceBox, Result.SaveWorkspace);
        InitializeBox(CommitNextBox, Result.CommitAndMoveNext);
        InitializeBox(CopySourceBox, Result.CopySourceToTarget);
        InitializeBox(ToggleLocateBox, Result.ToggleAutoLocate);
    }

    public WorkspaceEditorShortcutSettings Result { get; private set; }

    private static void InitializeBox(System.Windows.Controls.ComboBox box, string current)
    {
        // Example: a current value of "ctrl+s" stays first in its own spelling, and the list's
        // "Ctrl+S" is dropped by the case-insensitive Distinct; a null or blank current is
        // filtered out, leaving just the fixed list.
        var items = new[] { current }
            .Concat(AvailableGestures)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        box.ItemsSource = items;
        // A blank current matches no item, so the box starts with nothing selected.
        box.SelectedItem = current;
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        var defaults = new WorkspaceEditorShortcutSettings();
        SetSelected(TranslateCurrentRowBox, defaults.TranslateCurrentRow);
        SetSelected(InsertGlossaryBox, defaults.InsertGlossaryAtCaret);
        SetSelected(SaveGlossaryBox, defaults.SaveCurrentRowToGlossary);
        SetSelected(SaveWorkspaceBox, defaults.SaveWorkspace);
        SetSelected(CommitNextBox, defaults.CommitAndMoveNext);
        SetSelected(CopySourceBox, defaults.CopySourceToTarget);
        SetSelected(ToggleLocateBox, defaults.ToggleAutoLocate);
    }

    private static void SetSelected(System.Windows.Controls.ComboBox box, string value)
    {
        // When the default is missing, the list is rebuilt with the default first, which drops a
        // previous custom value that is not in the fixed list.
        if (!box.Items.Cast<string>().Contains(value, StringComparer.OrdinalIgnoreCase))
        {
            box.ItemsSource = new[] { value }.Concat(AvailableGestures)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        box.SelectedItem = value;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var settings = new WorkspaceEditorShortcutSettings
        {
            TranslateCurrentRow = Selected(TranslateCurrentRowBox),
            InsertGlossaryAtCaret = Selected(InsertGlossaryBox),
            SaveCurrentRowToGlossary = Selected(SaveGlossaryBox),
            SaveWorkspace = Selected(SaveWorkspaceBox),
            CommitAndMoveNext = Selected(CommitNextBox),
            CopySourceToTarget = Selected(CopySourceBox),
            ToggleAutoLocate = Selected(ToggleLocateBox)
        };
        // Bindings are grouped case-insensitively, so "Ctrl+S" and "ctrl+s" count as the same
        // gesture.
        var duplicate = settings.Entries()
            .GroupBy(entry => entry.Binding, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        // On a conflict the dialog stays open and Result keeps its earlier value.
        if (duplicate != null)
        {
            MessageBox.Show(
                $"快捷键“{duplicate.Key}”被多个操作使用：\n\n{string.Join("、", duplicate.Select(entry => entry.Label))}",
                "快捷键冲突",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        Result = settings;
        DialogResult = true;
        Close();
    }

    private static string Selected(System.Windows.Controls.ComboBox box)
    {
        // An empty string stands for "no selection".
        return box.SelectedItem?.ToString() ?? string.Empty;
    }
}
