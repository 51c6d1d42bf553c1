/*
 * Shows the units of one workspace in a grid and turns each button click into one explicit action.
 * Host actions go through Run, which captures a lifetime wait, marks the window busy, awaits the
 * action and reports its message. Translate, apply, review and protection first pass EnsureCurrent
 * and send the current projection revision. They then call ReloadAsync at the returned revision,
 * which advances the session binding and rebuilds the rows in ShowProjection. Locate, layout
 * preview and rebuild call the manager's queue delegates instead of the host, and a queued layout
 * preview leaves the window busy until ReportLayoutPreviewFailure.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Win32;
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;
using Pelrenor.Core.Updates;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;

namespace Pelrenor.Plugin.AutoCAD.UI;

/// <summary>Languages, domain and target layer the workspace was opened with; blank means the host default.</summary>
internal sealed record CadWorkspaceLanguages(string SourceLanguage, string TargetLanguage, string Domain, string TargetLayer);

/// <summary>
/// The translation workspace ("翻译工作区"): one row per unit of the explicit scope. Translation,
/// candidate adoption, review and protection are each an explicit click sent to LocalHost, after
/// which the projection is reloaded at the returned revision. Locate, layout preview and rebuild
/// are queued to AutoCAD commands through the manager.
/// </summary>
internal sealed class CadWorkspaceWindow : Window
{
    /// <summary>
    /// Status-line colours passed to Report: SuccessBrush after a finished action, ErrorBrush for
    /// failures and refusals, PendingBrush while work runs or waits for an AutoCAD command.
    /// </summary>
    private static readonly Brush SuccessBrush = new SolidColorBrush(Color.FromRgb(22, 101, 52));
    private static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(185, 28, 28));
    private static readonly Brush PendingBrush = new SolidColorBrush(Color.FromRgb(30, 64, 175));

    /// <summary>
    /// Not readonly: ReloadAsync replaces it with a copy whose binding follows the new revision,
    /// and QueueLayoutPreview sends whichever session is current.
    /// </summary>
    private CadWorkspaceSession _session;
    private readonly LocalClient _client;
    private readonly CadWorkspaceLanguages _languages;
    /// <summary>
    /// Both checks gate every host mutation through EnsureCurrent. By their error texts, the first
    /// fails when the drawing was switched or saved elsewhere, and the second fails when the CAD
    /// source text changed.
    /// </summary>
    private readonly Func<bool> _isCurrent;
    private readonly Func<bool> _sourceIsCurrent;
    private readonly WorkspaceWindowLifetime _lifetime;
    /// <summary>
    /// Manager callbacks that queue AutoCAD commands; each returns null when queued, or a message
    /// that the caller shows in ErrorBrush.
    /// </summary>
    private readonly Func<string?> _queueRebuild;
    private readonly Func<CadWorkspaceLayoutRequest, string?> _queueLayout;
    private readonly Func<string, string?> _queueLocate;
    /// <summary>
    /// Extended selection lets TargetRows and QueueLayoutPreview act on several rows at once;
    /// Locate uses only SelectedItem.
    /// </summary>
    private readonly DataGrid _grid = new()
    {
        AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, CanUserDeleteRows = false,
        SelectionMode = DataGridSelectionMode.Extended, HeadersVisibility = DataGridHeadersVisibility.Column, MinRowHeight = 26
    };
    private readonly TextBlock _summary = new() { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _status = new() { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// SetReviewDecisionAsync refuses a blank reason and sends the trimmed text with every selected
    /// row.
    /// </summary>
    private readonly TextBox _reason = new() { Text = "CAD 工作区人工审校", Width = 200, Margin = new Thickness(4), VerticalContentAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Every button built by Action is added here so SetBusy can toggle them together. _cancel is
    /// built directly, so it stays outside this list and busy state.
    /// </summary>
    private readonly List<Button> _actions = [];
    private readonly Button _cancel;
    private WorkspaceProjection _projection;
    /// <summary>
    /// Rebuilt from each projection in ShowProjection, in projection order; TargetRows and the
    /// layout preview filter this list rather than the grid's display order.
    /// </summary>
    private IReadOnlyList<CadWorkspaceRow> _rows = [];
    /// <summary>
    /// Knowledge snapshot sent with each translation. ChooseKnowledgeAsync resets it to this same
    /// id when no glossary is chosen, and replaces it only after the host creates a snapshot.
    /// </summary>
    private string _knowledgeSnapshotId = "snapshot_empty";
    private IReadOnlyList<string> _knowledgeAssetIds = [];
    /// <summary>
    /// Non-null only while TranslateAsync awaits the host; CancelTranslation reads it to know which
    /// operation to cancel.
    /// </summary>
    private string? _translationOperationId;
    private bool _busy;

    internal CadWorkspaceWindow(
        CadWorkspaceSession session,
        LocalClient client,
        CadWorkspaceLanguages languages,
        Func<bool> isCurrent,
        Func<bool> sourceIsCurrent,
        WorkspaceWindowLifetime lifetime,
        Func<string?> queueRebuild,
        Func<CadWorkspaceLayoutRequest, string?> queueLayout,
        Func<string, string?> queueLocate)
    {
        _session = session;
        _client = client;
        _languages = languages;
        _isCurrent = isCurrent;
        _sourceIsCurrent = sourceIsCurrent;
        _lifetime = lifetime;
        _queueRebuild = queueRebuild;
        _queueLayout = queueLayout;
        _queueLocate = queueLocate;
        _projection = session.Projection;
        Title = PelrenorProductVersion.DisplayName + " · 翻译工作区";
        Width = 1180; Height = 720; MinWidth = 820; MinHeight = 480;
        Background = Brushes.White; WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The cancel button is wired outside Run and kept out of _actions. Run returns at once
        // while busy, and translation keeps the window busy, so a Run-wrapped cancel could never
        // fire. Refresh reloads at the revision already shown.
        var translation = Toolbar(
            Action("翻译", "翻译所选行；未选择时翻译全部", () => Run("正在翻译；结果只作为候选，不会自动采用。", TranslateAsync)),
            _cancel = new Button { Content = "取消翻译", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(4), IsEnabled = false },
            Action("术语表…", "选择本次翻译使用的术语表", () => Run("正在读取术语表……", ChooseKnowledgeAsync)),
            Action("采用所选候选", "采用“候选”列中改选的译文", () => Run("正在采用候选……", ApplyCandidatesAsync)),
            Action("刷新", "重新读取工作区", () => Run("正在刷新……", wait => ReloadAsync(_projection.Revision, wait, "已刷新。"))));
        _cancel.Click += (_, _) => CancelTranslation();
        // The decision and protection strings are passed to the host unchanged, and the status
        // message echoes them back.
        var review = Toolbar(
            new TextBlock { Text = "审校理由：", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4) },
            _reason,
            Action("批准", null, () => Run("正在保存审校……", wait => SetReviewDecisionAsync("approved", wait))),
            Action("拒绝", null, () => Run("正在保存审校……", wait => SetReviewDecisionAsync("rejected", wait))),
            Action("忽略", null, () => Run("正在保存审校……", wait => SetReviewDecisionAsync("ignored", wait))),
            Action("需专家", null, () => Run("正在保存审校……", wait => SetReviewDecisionAsync("needs_expert", wait))),
            Action("锁定人工", null, () => Run("正在保存保护……", wait => SetProtectionAsync("manual_locked", wait))),
            Action("排除自动", null, () => Run("正在保存保护……", wait => SetProtectionAsync("excluded_from_auto", wait))),
            Action("取消保护", null, () => Run("正在保存保护……", wait => SetProtectionAsync("none", wait))));
        var cad = Toolbar(
            Action("定位", "在图中定位所选行（双击行亦可）", Locate),
            Action("版面 preview…", "为已采用候选生成版面候选并在图上预览", QueueLayoutPreview),
            Action("导出审校报告…", null, () => Run("正在导出审校报告……", ExportReportAsync)),
            Action("重建工作区…", "为同一批对象新建工作区", Rebuild));

        _grid.Columns.Add(TextColumn("对象", nameof(CadWorkspaceRow.ObjectInfo), new DataGridLength(130)));
        _grid.Columns.Add(TextColumn("原文", nameof(CadWorkspaceRow.SourceText), new DataGridLength(1, DataGridLengthUnitType.Star)));
        _grid.Columns.Add(TextColumn("当前译文", nameof(CadWorkspaceRow.CurrentTargetText), new DataGridLength(1, DataGridLengthUnitType.Star)));
        _grid.Columns.Add(CandidateColumn());
        _grid.Columns.Add(TextColumn("审校", nameof(CadWorkspaceRow.ReviewDecision), DataGridLength.Auto));
        _grid.Columns.Add(TextColumn("保护", nameof(CadWorkspaceRow.ProtectionPolicy), DataGridLength.Auto));
        _grid.Columns.Add(TextColumn("QA", nameof(CadWorkspaceRow.QaSummary), new DataGridLength(120)));
        // Double-clicking behaves like the Locate button, including its busy check.
        _grid.MouseDoubleClick += (_, _) => Locate();

        var root = new DockPanel { Margin = new Thickness(8) };
        // The top bars stack in array order, the status line is docked at the bottom, and the grid
        // is added last so that, as the last DockPanel child, it fills the rest.
        foreach (var top in new UIElement[] { _summary, translation, review, cad })
        {
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
        }
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_status);
        root.Children.Add(_grid);
        Content = root;
        // The first display uses the projection the session arrived with, with no host call.
        ShowProjection(_projection);
        Report("翻译、候选采用、审校和保护均需明确操作；版面 preview 会切回 AutoCAD 命令上下文。", PendingBrush);
    }

    /// <summary>Called when the queued TW_INTERNAL_WORKSPACE_LAYOUT failed; the window is usable again.</summary>
    public void ReportLayoutPreviewFailure(string message)
    {
        // Clears the busy state that QueueLayoutPreview set when the command was queued, so the
        // user can retry.
        SetBusy(false);
        Report(message, ErrorBrush);
        Activate();
    }

    private async Task<string> TranslateAsync(WorkspaceWait wait)
    {
        EnsureCurrent();
        // With no selection, every row is sent. For example, 2 selected rows send 2 unit ids, and
        // none selected sends all of them.
        var unitIds = TargetRows(requireSelection: false).Select(row => row.UnitId).ToList();
        // One GUID feeds both the operation id and the scope id, tying them to this one click.
        var operation = Guid.NewGuid().ToString("N");
        _translationOperationId = "cad-workspace-translate-" + operation;
        // The cancel button is live only for the duration of the host call; the finally block
        // turns it off again on success, failure or cancellation.
        _cancel.IsEnabled = true;
        TranslateScopeResultDto result;
        try
        {
            result = await _client.TranslateScopeAsync(
                _translationOperationId,
                _session.WorkspaceId,
                _projection.Revision,
                new TranslateScopeRequestDto
                {
                    ScopeId = "cad-workspace-translate-scope-" + operation,
                    CreatedFrom = "manual",
                    ExplicitUnitIds = unitIds,
                    SourceLanguage = _languages.SourceLanguage,
                    TargetLanguage = _languages.TargetLanguage,
                    Domain = _languages.Domain,
                    KnowledgeSnapshotId = _knowledgeSnapshotId
                },
                new Progress<LocalProgressEvent>(progress =>
                {
                    // Progress reports are dropped once the wait is stale, so a closed window's
                    // status line is not written.
                    if (_lifetime.IsCurrent(wait))
                        Report($"翻译中：{progress.Stage}{(progress.Percent is { } percent ? $" {percent}%" : string.Empty)}", PendingBrush);
                }),
                wait.CancellationToken);
        }
        finally
        {
            // Cleared even when the call throws, so a later click on cancel has no operation to
            // cancel and returns early.
            _translationOperationId = null;
            _cancel.IsEnabled = false;
        }

        // Candidates are only shown, not adopted. For example, 3 units with 5 candidates and
        // outcome "partial" report that 3 items got 5 candidates, with the outcome in brackets; an
        // empty outcome adds no brackets.
        return await ReloadAsync(
            result.Revision,
            wait,
            $"翻译{(result.Outcome.Length == 0 ? string.Empty : "（" + result.Outcome + "）")}：{unitIds.Count} 项得到 {result.Candidates.Count} 个候选。请在“候选”列选择并点击“采用所选候选”。");
    }

    private async void CancelTranslation()
    {
        // The id is copied before any await because TranslateAsync may clear the field meanwhile.
        // Disabling the button first limits each operation to one cancel request.
        var operationId = _translationOperationId;
        if (operationId is null) return;
        _cancel.IsEnabled = false;
        try
        {
            // Sent with CancellationToken.None, so the request is not tied to the window's wait.
            // Whether translation actually stops is decided by the host, and the running
            // TranslateAsync ends with whatever the host returns.
            var requested = await _client.CancelScopedOperationAsync(
                operationId,
                LocalRequestScopeDto.Workspace(_session.WorkspaceId),
                _projection.Revision,
                "user_cancel",
                CancellationToken.None);
            // async void has no caller to receive errors, so every outcome is reported here, and
            // only while the window is still shown.
            if (IsVisible) Report(requested ? "已请求取消翻译；结果以 Host 记录为准。" : "Host 未接受取消请求。", PendingBrush);
        }
        catch (Exception exception)
        {
            if (IsVisible) Report("无法取消翻译：" + exception.Message, ErrorBrush);
        }
    }

    /// <summary>
    /// The chosen glossary copies are frozen into a knowledge snapshot that later translations use;
    /// choosing none returns to the empty snapshot.
    /// </summary>
    private async Task<string> ChooseKnowledgeAsync(WorkspaceWait wait)
    {
        // Resolving languages first means the listing and any import use the effective pair, not
        // blanks.
        var languages = await ResolveLanguagesAsync(wait);
        var listed = await _client.ListKnowledgeAsync(
            new ListKnowledgeRequestDto
            {
                Kind = KnowledgeAssetKinds.Glossary,
                SourceLanguage = languages.SourceLanguage,
                TargetLanguage = languages.TargetLanguage
            },
            wait.CancellationToken);
        // Each await is followed by a lifetime check, so no dialog opens and no state changes
        // after the window closed.
        if (!_lifetime.IsCurrent(wait)) return string.Empty;
        // The dialog starts with the currently chosen asset ids ticked. The import callback reuses
        // the resolved languages and the same wait.
        var dialog = new CadWorkspaceKnowledgeWindow(
            listed.Assets,
            _knowledgeAssetIds.ToHashSet(StringComparer.Ordinal),
            () => ImportGlossaryAsync(languages, wait)) { Owner = this };
        if (dialog.ShowDialog() != true) return "术语表选择未改变。";
        var selected = dialog.SelectedAssetIds;
        // Choosing nothing returns to the empty snapshot locally, with no host call.
        if (selected.Count == 0)
        {
            _knowledgeSnapshotId = "snapshot_empty";
            _knowledgeAssetIds = [];
            return "本次翻译不使用术语表。";
        }

        var snapshot = await _client.CreateKnowledgeSnapshotAsync(
            new CreateKnowledgeSnapshotRequestDto { AssetIds = selected.ToList() },
            wait.CancellationToken);
        if (!_lifetime.IsCurrent(wait)) return string.Empty;
        // Both fields change together and only after the snapshot exists, so a failed or stale
        // call keeps the previous choice.
        _knowledgeSnapshotId = snapshot.SnapshotId;
        _knowledgeAssetIds = selected;
        return $"本次翻译使用 {snapshot.Assets.Count} 个术语表副本；已有候选不变，需重新翻译才会生效。";
    }

    private async Task<KnowledgeAssetDto?> ImportGlossaryAsync(CadWorkspaceLanguages languages, WorkspaceWait wait)
    {
        var dialog = new OpenFileDialog { Filter = "UTF-8 CSV|*.csv", CheckFileExists = true };
        // A cancelled file dialog yields null and imports nothing.
        if (dialog.ShowDialog(this) != true) return null;
        var imported = await _client.ImportKnowledgeAsync(
            new ImportKnowledgeRequestDto
            {
                SourcePath = dialog.FileName,
                Kind = KnowledgeAssetKinds.Glossary,
                SourceLanguage = languages.SourceLanguage,
                TargetLanguage = languages.TargetLanguage,
                Domain = languages.Domain
            },
            wait.CancellationToken);
        return imported.Asset;
    }

    /// <summary>Blank languages or domain fall back to the host's default settings, as translation does.</summary>
    private async Task<CadWorkspaceLanguages> ResolveLanguagesAsync(WorkspaceWait wait)
    {
        // When all three are set, no settings request is made.
        if (!string.IsNullOrWhiteSpace(_languages.SourceLanguage)
            && !string.IsNullOrWhiteSpace(_languages.TargetLanguage)
            && !string.IsNullOrWhiteSpace(_languages.Domain))
            return _languages;
        // Each blank field is filled independently. For example, source "zh", a blank target and
        // domain "mechanical" take only the target from the host defaults.
        var settings = (await _client.GetSettingsAsync(wait.CancellationToken)).Settings;
        return _languages with
        {
            SourceLanguage = string.IsNullOrWhiteSpace(_languages.SourceLanguage) ? settings.DefaultSourceLanguage : _languages.SourceLanguage,
            TargetLanguage = string.IsNullOrWhiteSpace(_languages.TargetLanguage) ? settings.DefaultTargetLanguage : _languages.TargetLanguage,
            Domain = string.IsNullOrWhiteSpace(_languages.Domain) ? settings.DefaultDomain : _languages.Domain
        };
    }

    private async Task<string> ApplyCandidatesAsync(WorkspaceWait wait)
    {
        // Only rows whose combo choice differs from the adopted candidate are sent. Rows left at
        // their current candidate or with no choice are skipped, so re-clicking adopts nothing
        // twice.
        var rows = _rows.Where(row => row.SelectedCandidateId is not null
            && !string.Equals(row.SelectedCandidateId, row.CurrentCandidateId, StringComparison.Ordinal)).ToArray();
        // This check runs before EnsureCurrent, and Run shows its message in ErrorBrush.
        if (rows.Length == 0) throw new InvalidOperationException("没有改选的候选；请先在“候选”列选择要采用的译文。");
        EnsureCurrent();
        var operation = Guid.NewGuid().ToString("N");
        var result = await _client.ApplyCandidateAsync(
            "cad-workspace-apply-" + operation,
            _session.WorkspaceId,
            _projection.Revision,
            new ApplyCandidateRequestDto
            {
                ScopeId = "cad-workspace-apply-scope-" + operation,
                CreatedFrom = "manual",
                ExplicitUnitIds = rows.Select(row => row.UnitId).ToList(),
                Selections = rows.Select(row => new CandidateSelectionDto { UnitId = row.UnitId, CandidateId = row.SelectedCandidateId }).ToList()
            },
            wait.CancellationToken);
        return await ReloadAsync(result.Revision, wait, $"已采用 {rows.Length} 项候选；这些行的审校已重置为待定。");
    }

    private async Task<string> SetReviewDecisionAsync(string decision, WorkspaceWait wait)
    {
        // An empty selection is refused before the reason is checked, so that message wins when
        // both are missing.
        var rows = TargetRows(requireSelection: true);
        if (string.IsNullOrWhiteSpace(_reason.Text)) throw new InvalidOperationException("请填写审校理由。");
        EnsureCurrent();
        var operation = Guid.NewGuid().ToString("N");
        var result = await _client.SetReviewDecisionAsync(
            "cad-workspace-review-" + operation,
            _session.WorkspaceId,
            _projection.Revision,
            new SetReviewDecisionRequestDto
            {
                ScopeId = "cad-workspace-review-scope-" + operation,
                CreatedFrom = "manual",
                ExplicitUnitIds = rows.Select(row => row.UnitId).ToList(),
                Selections = rows.Select(row => new ReviewDecisionSelectionDto { UnitId = row.UnitId, Decision = decision, Reason = _reason.Text.Trim() }).ToList()
            },
            wait.CancellationToken);
        return await ReloadAsync(result.Revision, wait, $"已记录 {rows.Count} 项审校：{decision}。");
    }

    private async Task<string> SetProtectionAsync(string protection, WorkspaceWait wait)
    {
        // Unlike review, protection needs no reason text.
        var rows = TargetRows(requireSelection: true);
        EnsureCurrent();
        var operation = Guid.NewGuid().ToString("N");
        var result = await _client.SetProtectionAsync(
            "cad-workspace-protection-" + operation,
            _session.WorkspaceId,
            _projection.Revision,
            new SetProtectionRequestDto
            {
                ScopeId = "cad-workspace-protection-scope-" + operation,
                CreatedFrom = "manual",
                ExplicitUnitIds = rows.Select(row => row.UnitId).ToList(),
                Selections = rows.Select(row => new ProtectionSelectionDto { UnitId = row.UnitId, Protection = protection }).ToList()
            },
            wait.CancellationToken);
        return await ReloadAsync(result.Revision, wait, $"已设置 {rows.Count} 项保护：{protection}。");
    }

    /// <summary>Reads the projection of the explicit scope at the given revision and shows it.</summary>
    private async Task<string> ReloadAsync(long revision, WorkspaceWait wait, string message)
    {
        // A stale wait returns an empty message, which Report ignores, so nothing is shown after
        // close.
        if (!_lifetime.IsCurrent(wait)) return string.Empty;
        // Each load uses a fresh query operation id. It keeps the session's scope and explicit
        // units and the drawing identity of the projection now shown, and passes _isCurrent on to
        // the loader.
        var projection = await new WorkspaceProjectionService().LoadAsync(
            _client,
            "cad-workspace-query-" + Guid.NewGuid().ToString("N"),
            _session.WorkspaceId,
            revision,
            _session.ScopeId,
            "query",
            _session.ExplicitUnitIds,
            _projection.DrawingIdentity,
            _projection.DrawingInstanceId,
            wait.CancellationToken,
            _isCurrent);
        if (!_lifetime.IsCurrent(wait)) return string.Empty;
        // The drawing's binding and the session a layout preview carries follow the new revision.
        if (projection.Revision != _session.Binding.LastKnownRevision)
            _session = _session with { Binding = WorkspaceBindingStore.Advance(_session.Document, _session.Lease, _session.Binding, projection.Revision) };
        ShowProjection(projection);
        return message;
    }

    private void QueueLayoutPreview()
    {
        // Not routed through Run: the request is only queued here, and AutoCAD does the work
        // later.
        if (_busy) return;
        var selected = _grid.SelectedItems.Cast<CadWorkspaceRow>().ToHashSet();
        // Rows keep the projection order, whatever order the grid shows or was clicked in.
        var rows = _rows.Where(row => (selected.Count == 0 || selected.Contains(row)) && row.CurrentCandidateId is not null).ToArray();
        if (rows.Length == 0)
        {
            Report("请先翻译并明确采用候选，再生成版面 preview。", ErrorBrush);
            return;
        }

        // The request carries the current session, projection, client and both currency checks,
        // because the command reads it outside this window.
        var failure = _queueLayout(new CadWorkspaceLayoutRequest(
            _session,
            _projection,
            _client,
            rows.Select(row => new CadLayoutTranslationSelectionDto { UnitId = row.UnitId, TranslationCandidateId = row.CurrentCandidateId! }).ToArray(),
            _languages.TargetLanguage,
            _languages.TargetLayer,
            _isCurrent,
            _sourceIsCurrent));
        // A refused queue, such as a request already pending, leaves the window usable.
        if (failure is not null)
        {
            Report(failure, ErrorBrush);
            return;
        }

        // Busy stays set after a successful queue; only ReportLayoutPreviewFailure clears it here.
        SetBusy(true);
        Report($"正在切回 AutoCAD 命令上下文，为 {rows.Length} 项生成版面 preview……", PendingBrush);
    }

    private void Locate()
    {
        if (_busy || _grid.SelectedItem is not CadWorkspaceRow row) return;
        // Expects exactly one projection unit with the row's id; the handle comes from the
        // projection, not the row.
        var handle = _projection.Units.Single(unit => unit.UnitId == row.UnitId).ObjectHandle;
        if (string.IsNullOrWhiteSpace(handle))
        {
            Report("该行没有 CAD 对象 handle，无法定位。", ErrorBrush);
            return;
        }
        var failure = _queueLocate(handle);
        // Success is reported as soon as the locate command is queued, before AutoCAD runs it.
        Report(failure ?? $"已在图中定位 {row.ObjectInfo}。", failure is null ? SuccessBrush : ErrorBrush);
    }

    private void Rebuild()
    {
        if (_busy) return;
        // No is the default button, so pressing Enter does not rebuild.
        var decision = MessageBox.Show(
            this,
            "将为同一批 CAD 对象新建工作区，需重新翻译和审校；已有工作区数据和 CAD 目标保留。是否继续？",
            $"{PelrenorProductVersion.DisplayName} · 重建工作区",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (decision != MessageBoxResult.Yes) return;
        var failure = _queueRebuild();
        if (failure is not null) Report(failure, ErrorBrush);
        else Report("正在切回 AutoCAD 命令上下文重建工作区……", PendingBrush);
    }

    /// <summary>
    /// Joins the host's writeback operations with the translation markers found in the drawing; the
    /// report states that it does not prove the drawing was saved.
    /// </summary>
    private async Task<string> ExportReportAsync(WorkspaceWait wait)
    {
        // Only the drawing check is done here, not the source-text check, since export writes
        // nothing to the host.
        if (!_isCurrent()) throw new InvalidOperationException("图纸已切换或已另存，请重新打开工作区。");
        var dialog = new SaveFileDialog
        {
            Filter = "JSON 报告|*.json|CSV 表格|*.csv",
            FileName = $"pelrenor-review-{_session.WorkspaceId}.json"
        };
        if (dialog.ShowDialog(this) != true) return "已取消导出。";
        var operations = await _client.GetCadWritebackOperationsAsync(
            "cad-workspace-report-" + Guid.NewGuid().ToString("N"),
            _session.WorkspaceId,
            new GetCadWritebackOperationsRequestDto { ExplicitUnitIds = _session.ExplicitUnitIds.ToList() },
            wait.CancellationToken);
        if (!_lifetime.IsCurrent(wait)) return string.Empty;
        // Drawing-side markers are read at the handles of the units in the current projection,
        // then compared with the host's operations for this workspace.
        var targets = CadWritebackAuditReader.Read(_session.Document, _projection.Units.Select(unit => unit.ObjectHandle).ToArray());
        var report = new CadWorkspaceReviewReport(
            _projection,
            operations.Operations,
            CadWritebackAudit.Compare(_session.WorkspaceId, operations.Operations, targets),
            DateTimeOffset.UtcNow);
        // Any extension other than .csv, compared case-insensitively, gets JSON.
        var csv = string.Equals(Path.GetExtension(dialog.FileName), ".csv", StringComparison.OrdinalIgnoreCase);
        // new UTF8Encoding(csv) writes a byte-order mark only for CSV. CancellationToken.None lets
        // the file write finish even if the window closes.
        await File.WriteAllTextAsync(dialog.FileName, csv ? report.ToCsv() : report.ToJson(), new UTF8Encoding(csv), CancellationToken.None);
        return $"审校报告已导出：{dialog.FileName}。报告不证明 DWG 已保存。";
    }

    /// <summary>
    /// Every client call runs under a wait of the window's lifetime: closing the window cancels it,
    /// and a result that arrives afterwards is dropped.
    /// </summary>
    private async void Run(string pending, Func<WorkspaceWait, Task<string>> action)
    {
        // A click while another action runs is ignored; the button is normally disabled already.
        if (_busy) return;
        WorkspaceWait wait;
        // If the lifetime refuses a wait, the click does nothing and the busy state is not
        // touched.
        try { wait = _lifetime.Capture(); }
        catch (InvalidOperationException) { return; }
        SetBusy(true);
        Report(pending, PendingBrush);
        try
        {
            var message = await action(wait);
            // Results of a wait that went stale are dropped.
            if (_lifetime.IsCurrent(wait)) Report(message, SuccessBrush);
        }
        catch (LocalRemoteException exception) when (
            exception.Code == "workspace.revision_conflict" && exception.CurrentRevision is long current && _lifetime.IsCurrent(wait))
        {
            // The workspace moved on (e.g. a cancelled run was recorded); the grid is reloaded at the
            // host's revision and the user repeats the action on what it now shows.
            try { Report(await ReloadAsync(current, wait, $"工作区已更新到 revision {current}，已重新载入；请核对后重新操作。"), ErrorBrush); }
            catch (Exception reload) { if (_lifetime.IsCurrent(wait)) Report(reload.Message, ErrorBrush); }
        }
        catch (Exception exception)
        {
            if (_lifetime.IsCurrent(wait)) Report(exception.Message, ErrorBrush);
        }
        finally
        {
            // After close nothing is re-enabled; a new window starts fresh.
            if (_lifetime.IsCurrent(wait)) SetBusy(false);
        }
    }

    private void EnsureCurrent()
    {
        // The drawing check runs before the source check, so a switched drawing reports that
        // first.
        if (!_isCurrent()) throw new InvalidOperationException("图纸已切换或已另存，请重新打开工作区。");
        if (!_sourceIsCurrent()) throw new InvalidOperationException("当前 CAD 源文字已变化，请重建工作区后再操作。");
    }

    /// <summary>Selected rows in projection order; with requireSelection false, all rows when none is selected.</summary>
    private IReadOnlyList<CadWorkspaceRow> TargetRows(bool requireSelection)
    {
        // The grid's selection order is ignored: the result follows _rows.
        var selected = _grid.SelectedItems.Cast<CadWorkspaceRow>().ToHashSet();
        if (selected.Count == 0 && requireSelection) throw new InvalidOperationException("请先在表格中选择要处理的行。");
        return _rows.Where(row => selected.Count == 0 || selected.Contains(row)).ToArray();
    }

    private void ShowProjection(WorkspaceProjection projection)
    {
        // Selection is kept by UnitId because the new rows are new objects. For example, with u1
        // and u3 selected before a reload, their new rows are reselected, and a unit missing from
        // the new projection simply drops out.
        var selected = _grid.SelectedItems.Cast<CadWorkspaceRow>().Select(row => row.UnitId).ToHashSet(StringComparer.Ordinal);
        _projection = projection;
        _rows = projection.Units.Select(unit => new CadWorkspaceRow(unit)).ToArray();
        _grid.ItemsSource = _rows;
        foreach (var row in _rows.Where(row => selected.Contains(row.UnitId))) _grid.SelectedItems.Add(row);
        var adopted = _rows.Count(row => row.CurrentCandidateId is not null);
        var approved = _rows.Count(row => row.ReviewDecision == "approved");
        // Adopted counts rows with a current candidate, and approved counts the exact "approved"
        // decision. A line is added when the session is not bound to this drawing instance.
        _summary.Text = $"workspace {projection.WorkspaceId} · revision {projection.Revision} · {_rows.Count} 项 · 已采用 {adopted} · 已批准 {approved} · 译文图层 {_languages.TargetLayer}" +
            (_session.IsCurrentDrawingInstanceBinding ? string.Empty : "\n跨 AutoCAD 重开的工作区：可继续翻译、审校和保护；版面 preview 需要重建工作区。");
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // The grid is disabled too, so selection and candidate choices cannot change while an
        // action uses them.
        foreach (var button in _actions) button.IsEnabled = !busy;
        _grid.IsEnabled = !busy;
    }

    private void Report(string message, Brush brush)
    {
        // Empty messages mark stale or silent results and leave the current status untouched.
        if (message.Length == 0) return;
        _status.Text = message;
        _status.Foreground = brush;
    }

    private Button Action(string label, string? toolTip, System.Action click)
    {
        var button = new Button { Content = label, ToolTip = toolTip, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(4) };
        // The click lambda calls the delegate with no busy check of its own; Run and the queue
        // methods check _busy themselves.
        button.Click += (_, _) => click();
        _actions.Add(button);
        return button;
    }

    private static WrapPanel Toolbar(params UIElement[] children)
    {
        var panel = new WrapPanel();
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    private static DataGridTextColumn TextColumn(string header, string path, DataGridLength width) => new()
    {
        Header = header,
        Binding = new Binding(path),
        Width = width,
        ElementStyle = new Style(typeof(TextBlock)) { Setters = { new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap) } }
    };

    /// <summary>Per-row candidate choice bound to CadWorkspaceRow.SelectedCandidateId; adoption stays a separate click.</summary>
    private static DataGridTemplateColumn CandidateColumn()
    {
        var combo = new FrameworkElementFactory(typeof(ComboBox));
        combo.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(CadWorkspaceRow.CandidateOptions)));
        combo.SetValue(ItemsControl.DisplayMemberPathProperty, nameof(WorkspaceCandidateOption.DisplayText));
        combo.SetValue(Selector.SelectedValuePathProperty, nameof(WorkspaceCandidateOption.CandidateId));
        // PropertyChanged writes the choice to the row at once, so ApplyCandidatesAsync sees it
        // without the cell edit being committed first.
        combo.SetBinding(Selector.SelectedValueProperty, new Binding(nameof(CadWorkspaceRow.SelectedCandidateId))
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        return new DataGridTemplateColumn
        {
            Header = "候选",
            Width = new DataGridLength(1.2, DataGridLengthUnitType.Star),
            CellTemplate = new DataTemplate { VisualTree = combo }
        };
    }
}
