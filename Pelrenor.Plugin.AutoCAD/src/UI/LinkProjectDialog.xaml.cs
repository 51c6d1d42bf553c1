/*
 * Shows a list of projects that the user can search and pick one from, then returns the pick
 * through SelectedProject. The full list stays in _allProjects. _filteredProjects is the
 * collection the list view shows, and it is refilled in place each time the search text changes. A
 * click on a list item records the project, enables Confirm and repaints the highlight. Confirm
 * closes the dialog with DialogResult true only after a project has been picked.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Pelrenor.Plugin.AutoCAD.Services;

namespace Pelrenor.Plugin.AutoCAD.UI;

public partial class LinkProjectDialog : Window
{
    /// <summary>
    /// These brushes are static, so every instance of the dialog shares them.
    /// </summary>
    private static readonly SolidColorBrush DefaultItemBg =
        new(Color.FromRgb(0xF8, 0xFA, 0xFC));
    private static readonly SolidColorBrush SelectedItemBg =
        new(Color.FromRgb(0xDB, 0xEA, 0xFE));
    private static readonly SolidColorBrush SelectedItemBorder =
        new(Color.FromRgb(0x93, 0xC5, 0xFD));

    private readonly IReadOnlyList<ProjectInfoDto> _allProjects;
    /// <summary>
    /// The constructor replaces this empty instance with one seeded from the projects, and that
    /// instance is the one bound to the list.
    /// </summary>
    private readonly ObservableCollection<ProjectInfoDto> _filteredProjects = new();

    public ProjectInfoDto? SelectedProject { get; private set; }

    public LinkProjectDialog(IReadOnlyList<ProjectInfoDto> projects)
    {
        _allProjects = projects;
        InitializeComponent();

        _filteredProjects = new ObservableCollection<ProjectInfoDto>(projects);
        ProjectListControl.ItemsSource = _filteredProjects;

        if (_filteredProjects.Count == 0)
        {
            EmptyHint.Visibility = Visibility.Visible;
        }

        SearchBox.Text = "";
    }

    /// <summary>
    /// 鼠标按下标题栏时拖动窗口
    /// </summary>
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        DragMove();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var query = SearchBox.Text?.Trim() ?? "";
        // Clearing and refilling the same collection keeps ItemsSource bound, so the list updates
        // without being rebound.
        _filteredProjects.Clear();

        // An empty query keeps every project. Otherwise a case-insensitive substring match on any
        // of the three fields is enough, so "EN" matches a target language of "en".
        var filtered = string.IsNullOrEmpty(query)
            ? _allProjects
            : _allProjects.Where(p =>
                p.ProjectName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                p.SourceLanguage.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                p.TargetLanguage.Contains(query, StringComparison.OrdinalIgnoreCase));

        foreach (var p in filtered)
        {
            _filteredProjects.Add(p);
        }

        EmptyHint.Visibility = _filteredProjects.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ProjectItem_Click(object sender, MouseButtonEventArgs e)
    {
        // If the sender is not a FrameworkElement carrying a ProjectInfoDto, the click is ignored
        // and the current selection stays as it was.
        if (sender is not FrameworkElement border)
        {
            return;
        }

        var project = border.DataContext as ProjectInfoDto;
        if (project == null)
        {
            return;
        }

        SelectedProject = project;
        ConfirmButton.IsEnabled = true;

        // 更新所有项目项的选中状态
        foreach (var child in FindVisualChildren<Border>(ProjectListControl))
        {
            child.Background = DefaultItemBg;
            child.BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0));
        }

        if (border is Border b)
        {
            b.Background = SelectedItemBg;
            b.BorderBrush = SelectedItemBorder;
        }
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // A click without a selection does nothing, and the dialog stays open.
        if (SelectedProject != null)
        {
            DialogResult = true;
            Close();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Walks the visual tree depth-first and lazily, yielding each match before its own
    /// descendants.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T t)
            {
                yield return t;
            }
            foreach (var grandChild in FindVisualChildren<T>(child))
            {
                yield return grandChild;
            }
        }
    }
}
