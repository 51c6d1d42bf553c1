/*
 * Collects a new project's name, source and target languages, and a set of glossary files, then
 * hands them back as a NewProjectResult when Create is pressed. The constructor fills both
 * language combos from ProjectMatchService.Languages, preselecting "zh" and "en". It then wraps
 * each glossary file in a GlossarySelectOption, with global glossaries checked from the start.
 * Clicking a glossary row flips its flag and syncs the row's CheckBox. Create checks the name and
 * gathers the file paths of the checked options.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Pelrenor.Plugin.AutoCAD.Services;

namespace Pelrenor.Plugin.AutoCAD.UI;

/// <summary>
/// Copies a glossary file's details and adds an IsSelected flag. Only IsSelected raises
/// PropertyChanged, so a bound view refreshes only when that flag changes.
/// </summary>
public sealed class GlossarySelectOption : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isSelected;
    public string FilePath { get; set; } = "";
    public string Name { get; set; } = "";
    public string FileName { get; set; } = "";
    public int TermCount { get; set; }
    public bool IsGlobal { get; set; }

    public bool IsSelected
    {
        get => _isSelected;
        // The event is raised on every set, even when the value is unchanged.
        set { _isSelected = value; OnPropertyChanged(); }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}

public partial class NewProjectDialog : Window
{
    private readonly IReadOnlyList<GlossaryFileInfoDto> _glossaryFiles;

    public NewProjectResult? Result { get; private set; }

    public NewProjectDialog(IReadOnlyList<GlossaryFileInfoDto> glossaryFiles)
    {
        _glossaryFiles = glossaryFiles;
        InitializeComponent();
        PopulateLanguages();
        LoadGlossaryOptions();
    }

    private void PopulateLanguages()
    {
        foreach (var lang in ProjectMatchService.Languages)
        {
            // Each combo gets its own ComboBoxItem because a WPF element can belong to only one
            // parent. If no language has code "zh" or "en", that combo starts empty and Create
            // falls back to the default.
            SourceLangCombo.Items.Add(new ComboBoxItem { Content = lang.Label, Tag = lang.Code, IsSelected = lang.Code == "zh" });
            TargetLangCombo.Items.Add(new ComboBoxItem { Content = lang.Label, Tag = lang.Code, IsSelected = lang.Code == "en" });
        }
    }

    private void LoadGlossaryOptions()
    {
        var options = _glossaryFiles
            .Select(f => new GlossarySelectOption
            {
                FilePath = f.FilePath,
                Name = f.Name,
                FileName = f.FileName,
                TermCount = f.TermCount,
                IsGlobal = f.IsGlobal,
                IsSelected = f.IsGlobal
            })
            .ToList();

        GlossaryList.ItemsSource = new ObservableCollection<GlossarySelectOption>(options);
    }

    private void GlossaryItem_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement border) return;
        if (border.DataContext is not GlossarySelectOption g) return;

        // The flag is toggled on the model first, and then the first CheckBox found depth-first
        // inside the row is set to match.
        g.IsSelected = !g.IsSelected;
        if (border is Border b)
        {
            var cb = FindVisualChild<CheckBox>(b);
            if (cb != null) cb.IsChecked = g.IsSelected;
        }
    }

    /// <summary>
    /// Returns the first match found depth-first, or null if the subtree has none.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T t) return t;
            var found = FindVisualChild<T>(child);
            if (found != null) return found;
        }
        return null;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        DragMove();
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        var name = ProjectNameBox.Text.Trim();
        // A name made only of spaces trims to empty. The user gets a warning, and the dialog stays
        // open with no result.
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("请输入项目名称。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The defaults apply when nothing is selected or the chosen item has no Tag.
        var sourceLang = (SourceLangCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "zh";
        var targetLang = (TargetLangCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "en";

        // Paths come out in list order. If nothing is checked, GlossaryRefs is an empty array
        // rather than null.
        var glossaryRefs = (GlossaryList.ItemsSource as IEnumerable<GlossarySelectOption> ?? Array.Empty<GlossarySelectOption>())
            .Where(g => g.IsSelected)
            .Select(g => g.FilePath)
            .ToArray();

        DialogResult = true;
        Result = new NewProjectResult
        {
            Name = name,
            Description = "",
            SourceLanguage = sourceLang,
            TargetLanguage = targetLang,
            GlossaryRefs = glossaryRefs
        };
        Close();
    }

    /// <summary>
    /// Closing this way leaves Result null, so callers should check DialogResult before reading it.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
