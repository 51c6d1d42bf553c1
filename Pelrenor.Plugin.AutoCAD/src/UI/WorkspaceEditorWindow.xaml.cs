/*
 * Runs a WPF window for editing the translation rows of one drawing, leaving the data work to a
 * WorkspaceEditorViewModel that the constructor creates and keeping only focus, caret, popup,
 * dialog and close handling here. Keys enter through OnPreviewKeyDown, which maps configurable
 * shortcuts and a few fixed keys onto view-model calls; most paths then put focus back into the
 * selected row's target TextBox through ScrollAndFocusActiveEditor or FocusActiveEditorAt.
 * Glossary insertion either writes straight into the row or opens a candidate popup, and the
 * popup's full list and the caret it will insert at are kept in fields until a choice is made.
 * Closing depends on several flags: a busy view model blocks or defers the close, pending edits
 * lead to a save prompt, and a document change in AutoCAD forces a close once IsBusy turns false.
 */
#nullable disable
using System.Windows.Media;
using Serilog;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Pelrenor.Plugin.AutoCAD.ViewModels;

namespace Pelrenor.Plugin.AutoCAD.UI;

public partial class WorkspaceEditorWindow : Window
{
    /// <summary>
    /// One logger shared by all instances, tagged with this window type as its source context.
    /// </summary>
    private static readonly ILogger Log = Serilog.Log.ForContext<WorkspaceEditorWindow>();

    private readonly WorkspaceEditorViewModel _viewModel;
    /// <summary>
    /// Not readonly because OpenShortcutSettings_Click replaces it. OnPreviewKeyDown reads it on
    /// every key press, so new gestures work at once.
    /// </summary>
    private WorkspaceEditorShortcutSettings _shortcutSettings;
    /// <summary>
    /// Unfiltered choices of the open glossary popup. The search box always filters this list, so
    /// it must stay the full set given to ShowGlossaryCandidatePopup. It starts empty, so a filter
    /// run before any popup has opened shows no items.
    /// </summary>
    private IReadOnlyList<WorkspaceEditorGlossaryInsertChoice> _glossaryInsertChoices = [];
    /// <summary>
    /// Caret captured when the popup opened. Focus then moves to the popup's search box, so the
    /// editor's live caret is not used at insert time.
    /// </summary>
    private int _glossaryInsertionCaret;
    /// <summary>
    /// True only while Row_ContextMenuOpening changes the selection. It makes
    /// SegmentList_SelectionChanged skip moving focus into the editor while a menu opens.
    /// </summary>
    private bool _isOpeningRowContextMenu;
    /// <summary>
    /// When true, OnClosing returns at once and the close goes ahead. It is set after the user
    /// declines to save or after a save-for-close succeeds.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Stops a second save from starting when another close request arrives while SaveForCloseAsync
    /// is still being awaited.
    /// </summary>
    private bool _closeSaveInProgress;
    /// <summary>
    /// Set by CloseForDocumentChange. It turns the close prompt into Yes/No with no Cancel, and it
    /// makes a close during a busy operation wait instead of showing a message.
    /// </summary>
    private bool _closingForDocumentChange;
    /// <summary>
    /// Marks a close that is waiting; OnViewModelPropertyChanged acts on it and clears it once
    /// IsBusy turns false.
    /// </summary>
    private bool _closeAfterOperation;

    public WorkspaceEditorWindow(string projectId, string drawingId, string dwgFilePath)
    {
        // Must run first: it creates the named controls that UpdateShortcutPresentation writes to
        // below.
        InitializeComponent();
        DrawingId = drawingId;
        DwgFilePath = dwgFilePath;
        _viewModel = new WorkspaceEditorViewModel(projectId, drawingId, dwgFilePath);
        // Subscribed for the whole life of the window and removed in OnClosed. It is the only way
        // a deferred close learns that an operation has finished.
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _shortcutSettings = _viewModel.GetShortcutSettings();
        DataContext = _viewModel;
        UpdateShortcutPresentation();
    }

    public string DrawingId { get; }
    public string DwgFilePath { get; }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loading runs after the window is shown, not in the constructor. When the load succeeds
        // and yields rows, the first filtered row is selected so typing can start at once. On
        // failure or with zero rows nothing is selected.
        await _viewModel.LoadDataAsync();
        if (!_viewModel.IsLoadFailed && _viewModel.FilteredRows.Count > 0)
        {
            _viewModel.SelectedRow = _viewModel.FilteredRows[0];
            FocusActiveEditor();
        }
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the load-and-select steps of OnLoaded, for example after a load that set
        // IsLoadFailed.
        await _viewModel.LoadDataAsync();

        if (!_viewModel.IsLoadFailed && _viewModel.FilteredRows.Count > 0)
        {
            _viewModel.SelectedRow = _viewModel.FilteredRows[0];
            FocusActiveEditor();
        }
    }

    private async void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // When Alt is held, WPF reports Key.System in e.Key and the real key in SystemKey. The
        // fixed Alt branches below therefore compare against this resolved key, not e.Key.
        var key = WorkspaceEditorShortcutGesture.ResolveEffectiveKey(e.Key, e.SystemKey);

        // While busy, every key is swallowed so no edit or navigation can interfere. Escape is the
        // only key with an effect, and only when the running work is a current-row translation.
        if (_viewModel.IsBusy)
        {
            if (key == Key.Escape && _viewModel.IsCurrentRowTranslationRunning)
                _viewModel.CancelCurrentRowTranslation();
            e.Handled = true;
            return;
        }

        // This is the tunneling event, so it runs before the focused TextBox sees the key. The
        // branches are tested in order and the first match wins: a fixed key such as Ctrl+F hides
        // any configured shortcut tested after it, and is hidden by those tested before it.
        // Handled is set before each await because routing has finished by the time the awaited
        // work completes.
        if (WorkspaceEditorShortcutGesture.Matches(e, _shortcutSettings.TranslateCurrentRow))
        {
            e.Handled = true;
            await TranslateCurrentRowWithConfirmationAsync();
        }
        else if (WorkspaceEditorShortcutGesture.Matches(e, _shortcutSettings.InsertGlossaryAtCaret))
        {
            e.Handled = true;
            ApplyGlossaryShortcut();
        }
        else if (WorkspaceEditorShortcutGesture.Matches(e, _shortcutSettings.SaveCurrentRowToGlossary))
        {
            e.Handled = true;
            SaveCurrentRowToGlossary();
        }
        else if (WorkspaceEditorShortcutGesture.Matches(e, _shortcutSettings.SaveWorkspace))
        {
            e.Handled = true;
            await _viewModel.SaveCommand.ExecuteAsync(null);
        }
        else if (Keyboard.Modifiers == ModifierKeys.Control && key == Key.F)
        {
            e.Handled = true;
            SearchBox.Focus();
            SearchBox.SelectAll();
        }
        else if (WorkspaceEditorShortcutGesture.Matches(e, _shortcutSettings.CopySourceToTarget))
        {
            e.Handled = true;
            // Focus moves only when the copy reports that it changed something.
            if (_viewModel.CopySourceToTarget())
                FocusActiveEditor();
        }
        else if (WorkspaceEditorShortcutGesture.Matches(e, _shortcutSettings.ToggleAutoLocate))
        {
            e.Handled = true;
            _viewModel.IsAutoLocateEnabled = !_viewModel.IsAutoLocateEnabled;
        }
        else if (WorkspaceEditorShortcutGesture.Matches(e, _shortcutSettings.CommitAndMoveNext))
        {
            e.Handled = true;
            // Only the data step happens here; ScrollAndFocusActiveEditor queues the scroll and
            // focus so they run after the list has caught up with the new selection.
            _viewModel.CommitAndMoveNext();
            ScrollAndFocusActiveEditor();
        }
        else if (Keyboard.Modifiers == ModifierKeys.Alt && key == Key.Down)
        {
            e.Handled = true;
            // Alt+Down moves the active row by +1 and Alt+Up by -1. What happens past the first or
            // last row is up to MoveActive.
            _viewModel.MoveActive(1);
            ScrollAndFocusActiveEditor();
        }
        else if (Keyboard.Modifiers == ModifierKeys.Alt && key == Key.Up)
        {
            e.Handled = true;
            _viewModel.MoveActive(-1);
            ScrollAndFocusActiveEditor();
        }
        else if (Keyboard.Modifiers == ModifierKeys.Alt && key == Key.Home)
        {
            e.Handled = true;
            // Alt+Home passes false and Alt+End passes true to MoveActiveToBoundary.
            _viewModel.MoveActiveToBoundary(false);
            ScrollAndFocusActiveEditor();
        }
        else if (Keyboard.Modifiers == ModifierKeys.Alt && key == Key.End)
        {
            e.Handled = true;
            _viewModel.MoveActiveToBoundary(true);
            ScrollAndFocusActiveEditor();
        }
        else if (key == Key.F2)
        {
            e.Handled = true;
            FocusActiveEditor();
        }
        else if (key == Key.Escape)
        {
            e.Handled = true;
            if (_viewModel.HasUncommittedEdit)
            {
                _viewModel.CancelActiveEdit();
                FocusActiveEditor();
            }
            else if (_viewModel.IsFilterDrawerOpen)
            {
                _viewModel.IsFilterDrawerOpen = false;
            }
            else if (_viewModel.IsGlossaryAssistantOpen)
            {
                _viewModel.IsGlossaryAssistantOpen = false;
            }
            else if (_viewModel.IsInspectorOpen)
            {
                _viewModel.IsInspectorOpen = false;
            }
        }
    }

    private void SegmentList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A selection change caused by opening a context menu does not steal focus; every other
        // change brings the new row's editor into view and focuses it.
        if (_isOpeningRowContextMenu)
            return;
        ScrollAndFocusActiveEditor();
    }

    private void SegmentList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The tunneling event runs before the ListBox changes its selection, so SelectedRow is
        // still the row selected before this click. The first click on a row only selects it, and
        // a later click on the same row locates its next instance. Clicks inside a TextBox or on a
        // button are skipped so that editing and button use never trigger locating.
        if (!_viewModel.IsAutoLocateEnabled || e.OriginalSource is not DependencyObject source)
            return;
        if (FindVisualAncestor<TextBox>(source) is not null || FindVisualAncestor<ButtonBase>(source) is not null)
            return;

        // Walks up from the clicked element to its ListBoxItem; the result is null for clicks
        // outside any item.
        var item = ItemsControl.ContainerFromElement(SegmentList, source) as ListBoxItem;
        if (item?.DataContext is WorkspaceEditorRow row && ReferenceEquals(_viewModel.SelectedRow, row))
            _viewModel.LocateNextInstance(row);
    }

    private void SegmentList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source)
            return;

        var item = ItemsControl.ContainerFromElement(SegmentList, source) as ListBoxItem;
        if (item?.DataContext is not WorkspaceEditorRow row)
            return;

        _viewModel.SelectedRow = row;
        // Marked handled so the double-click stops routing here once the row is selected.
        e.Handled = true;
        ScrollAndFocusActiveEditor();
    }

    private void Row_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // A right-clicked row becomes the current row first, so menu commands act on the row under
        // the pointer and not on the row selected before.
        if (sender is not FrameworkElement { DataContext: WorkspaceEditorRow row })
            return;

        // The flag covers both assignments so the SelectionChanged they cause does not move focus.
        // The finally block resets it even if an assignment throws.
        _isOpeningRowContextMenu = true;
        try
        {
            _viewModel.SelectedRow = row;
            SegmentList.SelectedItem = row;
        }
        finally
        {
            _isOpeningRowContextMenu = false;
        }
    }

    private void ClearCurrentRowMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Caret 0 puts the cursor at the start of the now-cleared target; FocusActiveEditorAt
        // clamps it anyway.
        if (_viewModel.ClearCurrentRowTranslation())
            FocusActiveEditorAt(0);
    }

    private async void TranslateCurrentRowMenuItem_Click(object sender, RoutedEventArgs e)
    {
        await TranslateCurrentRowWithConfirmationAsync();
    }

    private void InsertGlossaryMenuItem_Click(object sender, RoutedEventArgs e) => ApplyGlossaryShortcut();

    private void SaveCurrentRowToGlossaryMenuItem_Click(object sender, RoutedEventArgs e) => SaveCurrentRowToGlossary();

    private void QaButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: WorkspaceEditorRow row })
        {
            // Opens the inspector for the row that owns the button, then brings that row's editor
            // into view.
            _viewModel.OpenInspectorFor(row);
            ScrollAndFocusActiveEditor();
        }
    }

    private void QaFinding_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: WorkspaceEditorQaItem item })
            _viewModel.LocateQaFinding(item);
    }

    private async void TranslateCurrentRow_Click(object sender, RoutedEventArgs e)
    {
        await TranslateCurrentRowWithConfirmationAsync();
    }

    private void WritebackSettings_Click(object sender, RoutedEventArgs e)
    {
        // Any exception from reading the config, the catalog, the dialog or applying the result is
        // logged and shown as a warning. It does not leave the click handler.
        try
        {
            var taskConfig = _viewModel.GetWritebackSettings();
            var current = new WritebackSettingsEditorState(
                taskConfig.WritebackMode, taskConfig.ConsolidateLayer, taskConfig.TranslationColorMode,
                taskConfig.AdvancedWritebackEnabled, taskConfig.WritebackLayers, taskConfig.WritebackStyles);
            // The catalog is read from whichever AutoCAD document is active at the time of the
            // click.
            var catalog = Writeback.WritebackSettingsCatalogReader.Read(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
            // The third argument is a layer name built from the view model's target language code
            // and passed to the dialog.
            var dialog = new WritebackSettingsEditorWindow(
                current, catalog, Core.Writeback.WritebackPlanBuilder.BuildConsolidatedTargetLayer(_viewModel.TargetLanguageCode), isProjectContext: true)
            {
                Owner = this,
                Title = "项目写回设置"
            };
            // ShowDialog returns null or false on cancel; only an explicit true applies the
            // result.
            if (dialog.ShowDialog() != true)
                return;

            // The with-copy replaces only the six writeback fields and keeps every other member of
            // the task config as it was.
            _viewModel.ApplyWritebackSettings(taskConfig with
            {
                WritebackMode = dialog.Result.WritebackMode,
                ConsolidateLayer = dialog.Result.ConsolidateLayer,
                TranslationColorMode = dialog.Result.TranslationColorMode,
                AdvancedWritebackEnabled = dialog.Result.AdvancedEnabled,
                WritebackLayers = dialog.Result.Layers,
                WritebackStyles = dialog.Result.Styles
            });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to open workspace editor writeback settings");
            MessageBox.Show($"无法打开或保存写回设置：{ex.Message}", "写回设置", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenShortcutSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new WorkspaceEditorShortcutSettingsWindow(_shortcutSettings) { Owner = this };
            if (dialog.ShowDialog() != true)
                return;
            // The field is replaced before the view model is updated, so the next key press
            // already matches the new gestures.
            _shortcutSettings = dialog.Result;
            _viewModel.ApplyShortcutSettings(_shortcutSettings);
            UpdateShortcutPresentation();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to open workspace shortcut settings");
            MessageBox.Show($"无法打开或保存快捷键设置：{ex.Message}", "快捷键设置", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void UpdateShortcutPresentation()
    {
        // The summary line shows only two shortcuts; the tooltip lists every entry, one per line,
        // as Item2 followed by Item1.
        ShortcutSummaryText.Text = $"{_shortcutSettings.TranslateCurrentRow} 当前行翻译  ·  {_shortcutSettings.InsertGlossaryAtCaret} 插入术语";
        ShortcutSummaryText.ToolTip = string.Join("\n", _shortcutSettings.Entries().Select(entry => $"{entry.Item2}  {entry.Item1}"));
    }

    private void GlossaryShortcut_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // If opening throws, HandleGlossaryAssistantOpenFailure closes the panel again so the
            // window stays usable.
            _viewModel.OpenGlossaryAssistant();
            EnsureGlossaryAssistantLayout();
        }
        catch (Exception ex)
        {
            HandleGlossaryAssistantOpenFailure(ex);
        }
    }

    private void MaintenanceGlossary_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox { SelectedItem: WorkspaceEditorGlossaryOption option })
            return;
        // Skips a selection that already equals the view model's value, such as one pushed back
        // into the ComboBox by the view model itself.
        if (Equals(_viewModel.SelectedMaintenanceGlossary, option))
            return;

        // The assignment is queued at Background priority so it runs after the current selection
        // change has finished. The equality check is repeated inside because the value may have
        // changed to the same option in the meantime.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!Equals(_viewModel.SelectedMaintenanceGlossary, option))
                _viewModel.SelectedMaintenanceGlossary = option;
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void RefreshGlossaries_Click(object sender, RoutedEventArgs e) => _viewModel.RefreshGlossaries();

    private void CreatePersonalGlossary_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Failures are shown as an error box and are not logged.
            _viewModel.CreateOrSelectPersonalGlossary();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"无法创建个人术语表：{ex.Message}", "术语表", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SaveCurrentRowToGlossary_Click(object sender, RoutedEventArgs e) => SaveCurrentRowToGlossary();

    private void SaveCurrentRowToGlossary()
    {
        // The first attempt never allows a second target for an existing source term. When the
        // view model asks for confirmation, a Yes answer retries with allowAlternativeTarget set;
        // No is the default button.
        var result = _viewModel.SaveCurrentRowToMaintenanceGlossary();
        if (result.Status == WorkspaceEditorGlossaryAddStatus.AlternativeTargetNeedsConfirmation)
        {
            var confirm = MessageBox.Show(
                $"{result.Message}\n\n{result.SourceText} → {result.TargetText}\n\n是否作为新的候选译文继续添加？",
                "术语存在多个候选",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            if (confirm == MessageBoxResult.Yes)
                result = _viewModel.SaveCurrentRowToMaintenanceGlossary(allowAlternativeTarget: true);
        }

        // Failed and Duplicate results get an information box and stop here.
        if (result.Status is WorkspaceEditorGlossaryAddStatus.Failed or WorkspaceEditorGlossaryAddStatus.Duplicate)
        {
            MessageBox.Show(result.Message, "术语表", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A result still awaiting confirmation means the user answered No, so no second box
        // follows. Every other status has its message shown with a warning icon.
        if (result.Status != WorkspaceEditorGlossaryAddStatus.AlternativeTargetNeedsConfirmation)
            MessageBox.Show(result.Message, "术语表", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void RestoreHistoryTranslations_Click(object sender, RoutedEventArgs e)
    {
        // A count of zero shows an information box and changes nothing. Otherwise the user must
        // confirm, with No as the default, before RestoreHistoryTranslations runs.
        var count = _viewModel.RestorableHistoryCount;
        if (count == 0)
        {
            MessageBox.Show("当前范围没有可读取的历史译文。CAD 当前译文不会被覆盖。", "读取历史译文", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var confirm = MessageBox.Show(
            $"将向当前范围的 {count} 条空译文填入打开窗口时缓存的历史结果。\n\nCAD 中已有译文不会被覆盖。是否继续？",
            "读取历史译文",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes)
            return;

        _viewModel.RestoreHistoryTranslations();
        ScrollAndFocusActiveEditor();
    }

    private void LoadTranslations_Click(object sender, RoutedEventArgs e)
    {
        // Picks a single existing file, with the filter listing .tw files first.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择要加载译文的 TW 文件",
            Filter = "TW 翻译文件 (*.tw)|*.tw|所有文件 (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true)
            return;

        // Three answers: Yes overwrites existing targets, No fills only empty ones, and Cancel
        // aborts before any import. No is the default.
        var overwrite = MessageBox.Show(
            "加载时将根据规范化原文进行匹配，并忽略文件中的空译文。\n\n是否覆盖当前工作区中已有的译文？\n\n选择“是”覆盖已有译文；选择“否”只填写空译文。",
            "加载译文",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question,
            MessageBoxResult.No);
        if (overwrite == MessageBoxResult.Cancel)
            return;

        try
        {
            // Errors from the import are logged together with the file name and shown as a
            // warning; the workspace is not saved here.
            var result = _viewModel.LoadTranslationsFromTwFile(dialog.FileName, overwrite == MessageBoxResult.Yes);
            MessageBox.Show(
                $"{result.Summary}。\n\n请检查结果并保存工作区。",
                "加载译文",
                MessageBoxButton.OK,
                result.ImportedUnitCount > 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
            ScrollAndFocusActiveEditor();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to import translations from {TwFile}", dialog.FileName);
            MessageBox.Show(ex.Message, "加载译文失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void InsertTerm_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: WorkspaceEditorTermHit hit })
            return;
        var editor = FindActiveEditor();
        // The caret comes from the active editor. With no editor found it falls back to the end of
        // the selected row's target, and to 0 with no row. For example, target "abc" with no
        // editor gives caret 3.
        var caret = editor?.CaretIndex ?? _viewModel.SelectedRow?.Target.Length ?? 0;
        var newCaret = _viewModel.InsertGlossaryCandidate(hit, hit.SelectedCandidate, caret);
        // A null new caret means nothing was inserted, so focus stays where it is.
        if (!newCaret.HasValue)
            return;
        FocusActiveEditorAt(newCaret);
    }

    private async Task TranslateCurrentRowWithConfirmationAsync()
    {
        var row = _viewModel.SelectedRow;
        if (row == null)
            return;

        // A row counts as already translated if any unit in its group, or the row itself, has a
        // target that is not empty or whitespace. A row whose targets are only whitespace is
        // treated as empty and is translated without asking.
        var hasExisting = row.GroupUnits.Any(unit => !string.IsNullOrWhiteSpace(unit.TargetText)) ||
                          !string.IsNullOrWhiteSpace(row.Target);
        if (hasExisting)
        {
            var result = MessageBox.Show(
                "当前分组已有译文。重新翻译会覆盖组内全部 CAD 实例，但不会自动保存。\n\n是否继续？",
                "重新翻译当前行",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            if (result != MessageBoxResult.Yes)
                return;
        }

        // hasExisting is passed on so the view model knows the user agreed to overwrite. Nothing
        // is saved here.
        await _viewModel.TranslateCurrentRowAsync(hasExisting);
        ScrollAndFocusActiveEditor();
    }

    private void ApplyGlossaryShortcut()
    {
        var editor = FindActiveEditor();
        // Taken before any popup opens, because focus leaves the editor once the popup's search
        // box is focused.
        var caret = editor?.CaretIndex ?? _viewModel.SelectedRow?.Target.Length ?? 0;
        try
        {
            var choices = _viewModel.GetGlossaryInsertChoices();
            // More than one choice opens the picker. Exactly one is inserted directly. Zero leaves
            // the work to the view model's ApplyGlossaryShortcut.
            if (choices.Count > 1)
            {
                ShowGlossaryCandidatePopup(choices, editor, caret);
                return;
            }

            var newCaret = choices.Count == 1
                ? _viewModel.InsertGlossaryCandidate(choices[0].Hit, choices[0].Candidate, caret)
                : _viewModel.ApplyGlossaryShortcut(caret);
            // Forces layout when the assistant panel is open after the shortcut.
            if (_viewModel.IsGlossaryAssistantOpen)
                EnsureGlossaryAssistantLayout();
            if (newCaret.HasValue)
                FocusActiveEditorAt(newCaret);
        }
        catch (Exception ex)
        {
            // Any exception is handled like a failure to open the assistant, which closes that
            // panel.
            HandleGlossaryAssistantOpenFailure(ex);
        }
    }

    private void ShowGlossaryCandidatePopup(
        IReadOnlyList<WorkspaceEditorGlossaryInsertChoice> choices,
        TextBox editor,
        int caret)
    {
        // The full list and caret are kept for filtering and for the later insert.
        _glossaryInsertChoices = choices;
        _glossaryInsertionCaret = caret;
        // Clearing the text raises TextChanged only if it was not already empty. The explicit
        // ItemsSource and SelectedIndex below set the list correctly either way, with the first
        // choice preselected.
        GlossaryCandidateSearchBox.Text = string.Empty;
        GlossaryCandidateList.ItemsSource = choices;
        GlossaryCandidateList.SelectedIndex = choices.Count > 0 ? 0 : -1;
        // Anchored to the active editor, or to the segment list when no editor was found.
        GlossaryCandidatePopup.PlacementTarget = (UIElement)editor ?? SegmentList;
        GlossaryCandidatePopup.IsOpen = true;
        // Queued at Input priority so focus is given after this handler has returned and the
        // popup's open request has been processed.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            GlossaryCandidateSearchBox.Focus();
            GlossaryCandidateSearchBox.SelectAll();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void GlossaryCandidateSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Covers calls made before the named list field has been assigned.
        if (GlossaryCandidateList == null)
            return;
        // The query is trimmed and matched as a case-insensitive substring of SearchText under the
        // current culture. For example, " ab " searches for "ab", and an empty or whitespace-only
        // query shows all choices.
        var query = GlossaryCandidateSearchBox.Text?.Trim() ?? string.Empty;
        var filtered = string.IsNullOrWhiteSpace(query)
            ? _glossaryInsertChoices
            : _glossaryInsertChoices.Where(choice => choice.SearchText.Contains(
                query,
                StringComparison.CurrentCultureIgnoreCase)).ToArray();
        GlossaryCandidateList.ItemsSource = filtered;
        // The top match is preselected so Enter inserts it; with no match nothing is selected and
        // Enter does nothing.
        GlossaryCandidateList.SelectedIndex = filtered.Count > 0 ? 0 : -1;
    }

    private void GlossaryCandidateSearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes without inserting. Down moves focus into the list for arrow navigation.
        // Enter inserts the selected choice.
        if (e.Key == Key.Escape)
        {
            GlossaryCandidatePopup.IsOpen = false;
            e.Handled = true;
        }
        else if (e.Key == Key.Down)
        {
            GlossaryCandidateList.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            InsertSelectedGlossaryCandidate();
            e.Handled = true;
        }
    }

    private void GlossaryCandidateList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Inserts only when the button is released over a list item, so clicks on the scrollbar or
        // on empty space do nothing.
        if (e.OriginalSource is not DependencyObject source ||
            FindVisualAncestor<ListBoxItem>(source) is null)
        {
            return;
        }

        InsertSelectedGlossaryCandidate();
        e.Handled = true;
    }

    private void GlossaryCandidateList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            GlossaryCandidatePopup.IsOpen = false;
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            InsertSelectedGlossaryCandidate();
            e.Handled = true;
        }
    }

    private void InsertSelectedGlossaryCandidate()
    {
        // With no selection, for example when the filter matched nothing, the popup stays open.
        if (GlossaryCandidateList.SelectedItem is not WorkspaceEditorGlossaryInsertChoice choice)
            return;
        // Inserts at the caret saved when the popup opened and closes the popup even when the view
        // model inserts nothing.
        var newCaret = _viewModel.InsertGlossaryCandidate(choice.Hit, choice.Candidate, _glossaryInsertionCaret);
        GlossaryCandidatePopup.IsOpen = false;
        if (newCaret.HasValue)
            FocusActiveEditorAt(newCaret);
    }

    private void EnsureGlossaryAssistantLayout()
    {
        // Forces a synchronous measure and arrange so the panel the view model just opened is laid
        // out at once.
        GlossaryAssistantPanel.UpdateLayout();
    }

    private void HandleGlossaryAssistantOpenFailure(Exception ex)
    {
        // The panel flag is reset before logging and warning, so a failed open leaves the panel
        // closed.
        _viewModel.IsGlossaryAssistantOpen = false;
        Log.Error(ex, "Workspace editor glossary assistant could not be opened");
        MessageBox.Show(
            $"术语助手无法打开，已安全关闭该面板。\n\n{ex.Message}",
            "术语助手",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    private void CloseFilter_Click(object sender, RoutedEventArgs e) => _viewModel.IsFilterDrawerOpen = false;

    private void CloseInspector_Click(object sender, RoutedEventArgs e) => _viewModel.IsInspectorOpen = false;

    private void CloseGlossaryAssistant_Click(object sender, RoutedEventArgs e) =>
        _viewModel.IsGlossaryAssistantOpen = false;

    private void AttachGlossary_Click(object sender, RoutedEventArgs e)
    {
        // Each link item comes from the DataContext of the button that was clicked; the view model
        // does the attaching.
        if (sender is Button { DataContext: WorkspaceEditorGlossaryLinkItem item })
            _viewModel.AttachGlossary(item);
    }

    private void DetachGlossary_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: WorkspaceEditorGlossaryLinkItem item })
            _viewModel.DetachGlossary(item);
    }

    private async void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Set once closing is settled, so the second Close call made after a successful save
        // passes straight through.
        if (_allowClose)
            return;
        if (_viewModel.IsBusy)
        {
            // A busy close is always cancelled. A document-change close is queued for
            // OnViewModelPropertyChanged; a close by the user only shows a message.
            e.Cancel = true;
            if (_closingForDocumentChange)
            {
                _closeAfterOperation = true;
            }
            else
            {
                MessageBox.Show("翻译或写回仍在执行，请等待操作完成后再关闭。", "操作进行中");
            }
            return;
        }
        // Commits the edit in progress first so it counts toward HasPendingChanges. With nothing
        // pending, the window closes without a prompt.
        _viewModel.CommitActiveEdit();
        if (!_viewModel.HasPendingChanges)
            return;
        // A save-for-close is already running, so this close request is refused.
        if (_closeSaveInProgress)
        {
            e.Cancel = true;
            return;
        }
        // A document-change close offers only Yes or No because the window must close. Yes is the
        // default in both prompts.
        var result = MessageBox.Show(
            _closingForDocumentChange
                ? "AutoCAD 已切换图纸，当前翻译编辑器必须关闭。\n\n是否先保存修改？"
                : "翻译编辑器中有尚未保存的修改。\n\n是否保存后关闭？",
            "关闭翻译编辑器",
            _closingForDocumentChange ? MessageBoxButton.YesNo : MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question,
            MessageBoxResult.Yes);
        if (result == MessageBoxResult.Cancel)
        {
            e.Cancel = true;
            return;
        }
        if (result == MessageBoxResult.No)
        {
            // Discards the changes; the close continues now.
            _allowClose = true;
            return;
        }

        // Cancel must be set before the await, because WPF reads it when the handler reaches its
        // first await. A successful save calls Close again, which passes the _allowClose check. A
        // failed save leaves the window open, and the finally block clears the flag so another
        // close can retry.
        e.Cancel = true;
        _closeSaveInProgress = true;
        try
        {
            if (await _viewModel.SaveForCloseAsync())
            {
                _allowClose = true;
                Close();
            }
        }
        finally
        {
            _closeSaveInProgress = false;
        }
    }

    private void OnClosed(object sender, EventArgs e)
    {
        // Removing the handler and disposing the view model here ends its use. No handler in this
        // window may touch _viewModel after this.
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _viewModel.Dispose();
    }

    /// <summary>
    /// Lets the caller force the window shut when AutoCAD switches drawings. It does nothing when
    /// the window is not visible.
    /// </summary>
    internal void CloseForDocumentChange()
    {
        if (!IsVisible)
            return;

        Log.Information(
            "Workspace editor closing for document change: DrawingId={DrawingId}, IsBusy={IsBusy}, HasPendingChanges={HasPendingChanges}",
            DrawingId, _viewModel.IsBusy, _viewModel.HasPendingChanges);
        _closingForDocumentChange = true;
        // While busy, the close waits for OnViewModelPropertyChanged to see IsBusy turn false.
        if (_viewModel.IsBusy)
        {
            _closeAfterOperation = true;
            Log.Information("Workspace editor close deferred until current operation completes: DrawingId={DrawingId}", DrawingId);
            return;
        }

        // Queued at Send, the highest dispatcher priority. The close still passes through
        // OnClosing, which shows the document-change save prompt.
        Dispatcher.BeginInvoke(new Action(Close), System.Windows.Threading.DispatcherPriority.Send);
    }

    private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Acts only when a close is waiting, the change is to IsBusy and the new value is false.
        if (!_closeAfterOperation ||
            e.PropertyName != nameof(WorkspaceEditorViewModel.IsBusy) ||
            _viewModel.IsBusy)
        {
            return;
        }

        // The flag is cleared before queuing so repeated IsBusy notifications queue only one
        // Close.
        _closeAfterOperation = false;
        Dispatcher.BeginInvoke(new Action(Close), System.Windows.Threading.DispatcherPriority.Send);
    }

    private void ScrollAndFocusActiveEditor()
    {
        // Deferred to Input priority so the list has processed the selection change first.
        // ScrollIntoView and UpdateLayout create the row's container so FindActiveEditor can find
        // its TextBox in a virtualized list.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_viewModel.SelectedRow == null)
                return;

            SegmentList.ScrollIntoView(_viewModel.SelectedRow);
            SegmentList.UpdateLayout();
            FocusActiveEditor();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void FocusActiveEditor() => FocusActiveEditorAt(null);

    private void FocusActiveEditorAt(int? caretIndex)
    {
        var editor = FindActiveEditor();
        if (editor == null)
            return;

        editor.Focus();
        // A null caret means end of text, and any value is clamped to the range 0 to text length.
        // With 5 characters, 9 becomes 5, -2 becomes 0 and null becomes 5.
        editor.CaretIndex = Math.Max(0, Math.Min(editor.Text?.Length ?? 0, caretIndex ?? editor.Text?.Length ?? 0));
    }

    /// <summary>
    /// Scrolls and updates layout itself because a virtualized row has no container until it is in
    /// view. Returns null with no selected row or when no container was generated.
    /// </summary>
    private TextBox? FindActiveEditor()
    {
        if (_viewModel.SelectedRow == null)
            return null;

        SegmentList.ScrollIntoView(_viewModel.SelectedRow);
        SegmentList.UpdateLayout();
        var item = SegmentList.ItemContainerGenerator.ContainerFromItem(_viewModel.SelectedRow) as ListBoxItem;
        return item == null ? null : FindTargetEditor(item);
    }

    /// <summary>
    /// Depth-first search for the first TextBox whose Tag is the string "TargetEditor". Each child
    /// is checked before its subtree, so an earlier sibling's subtree wins over a later one.
    /// </summary>
    private static TextBox? FindTargetEditor(DependencyObject root)
    {
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is TextBox { Tag: "TargetEditor" } editor)
                return editor;
            var nested = FindTargetEditor(child);
            if (nested != null)
                return nested;
        }
        return null;
    }

    /// <summary>
    /// Walks up from source toward the root and returns the first element of type T, or null. It
    /// prefers the visual parent and falls back to the logical parent when there is none.
    /// VisualTreeHelper.GetParent throws InvalidOperationException for elements that are not Visual
    /// or Visual3D, such as a Run inside text, so the catch goes on through the logical tree.
    /// </summary>
    private static T? FindVisualAncestor<T>(DependencyObject source) where T : DependencyObject
    {
        var current = source;
        while (current is not null)
        {
            if (current is T match)
                return match;

            try
            {
                current = System.Windows.Media.VisualTreeHelper.GetParent(current) ??
                          LogicalTreeHelper.GetParent(current);
            }
            catch (InvalidOperationException)
            {
                current = LogicalTreeHelper.GetParent(current);
            }
        }

        return null;
    }
}
