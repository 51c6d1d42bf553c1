/*
 * A modal WPF dialog that lists imported glossary assets as checkboxes and pre-checks those whose
 * ids are in the given set. The import button awaits a caller-supplied callback and adds the
 * returned asset already checked, or re-checks it if it is already listed. The confirm button sets
 * DialogResult to true. The caller then reads SelectedAssetIds, which is built from the current
 * checkbox states.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.UI;

internal sealed class CadWorkspaceKnowledgeWindow : Window
{
    private readonly Button _import;
    private readonly Button _confirm;
    private readonly StackPanel _items = new();
    /// <summary>
    /// Keyed by AssetId with ordinal comparison, so each asset gets one checkbox and a repeated id
    /// reuses the one already shown.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _choices = new(StringComparer.Ordinal);

    internal CadWorkspaceKnowledgeWindow(
        IEnumerable<KnowledgeAssetDto> assets,
        ISet<string> selectedIds,
        Func<Task<KnowledgeAssetDto?>> import)
    {
        Title = "选择本次术语表";
        Width = 620; Height = 480; MinWidth = 460; MinHeight = 320;
        Background = Brushes.White; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(18) };
        var copy = new TextBlock
        {
            Text = "导入 UTF-8 CSV 后勾选本次使用的副本。修改原文件不会改变已导入的内容；新内容需重新导入并选择。关闭工作区后需重新选择。\n基础列：source_text,target_text。导入后请先翻译小范围检查格式和命中。",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14),
        };
        DockPanel.SetDock(copy, Dock.Top);
        root.Children.Add(copy);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        _import = new Button { Content = "导入 CSV", Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 10, 0) };
        _confirm = new Button { Content = "使用所选术语表", Padding = new Thickness(14, 6, 14, 6), IsDefault = true };
        _import.Click += async (_, _) =>
        {
            // Both buttons stay disabled while the callback runs, so a second import or a confirm
            // cannot start in the middle of an import.
            _import.IsEnabled = _confirm.IsEnabled = false;
            try
            {
                KnowledgeAssetDto? imported = await import();
                // The window may have closed while the import was awaited, so the result is added
                // only if the window is still shown.
                if (imported is not null && IsVisible)
                    AddAsset(imported, selected: true);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // A cancelled import is ignored silently; other failures are reported only if the
                // window is still open to own the message box.
                if (IsVisible)
                    _ = MessageBox.Show(this, ex.Message, "术语导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { _import.IsEnabled = _confirm.IsEnabled = true; }
        };
        // Setting DialogResult closes a window opened with ShowDialog and returns true to the
        // caller.
        _confirm.Click += (_, _) => DialogResult = true;
        actions.Children.Add(_import); actions.Children.Add(_confirm);
        DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
        foreach (KnowledgeAssetDto asset in assets)
            AddAsset(asset, selectedIds.Contains(asset.AssetId));
        // Added last, so the DockPanel gives the scrolling list the space left between the text
        // docked at the top and the buttons docked at the bottom.
        root.Children.Add(new ScrollViewer { Content = _items, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
    }

    /// <summary>
    /// Sorted by ordinal order, so the same set of checked boxes always gives the same list, for
    /// example checked "b" and "a" give ["a", "b"].
    /// </summary>
    internal IReadOnlyList<string> SelectedAssetIds =>
        _choices.Where(pair => pair.Value.IsChecked == true)
            .Select(pair => pair.Key).OrderBy(id => id, StringComparer.Ordinal).ToArray();

    private void AddAsset(KnowledgeAssetDto asset, bool selected)
    {
        // For a duplicate id only the checked state changes; the existing label is not rebuilt.
        if (_choices.TryGetValue(asset.AssetId, out CheckBox? existing))
        {
            existing.IsChecked = selected;
            return;
        }

        var choice = new CheckBox
        {
            Content = $"{asset.OriginalFileName} · {asset.ImportedAt.ToLocalTime():yyyy-MM-dd HH:mm} · 内容版本 {asset.ContentSha256[..8]}",
            IsChecked = selected, Margin = new Thickness(0, 6, 0, 6),
        };
        _choices.Add(asset.AssetId, choice);
        _items.Children.Add(choice);
    }
}
