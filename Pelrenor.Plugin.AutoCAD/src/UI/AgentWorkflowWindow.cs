#if PELRENOR_AUTOCAD

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Pelrenor.Plugin.AutoCAD.AgentWorkflow;
using Pelrenor.Core.Sessions;

namespace Pelrenor.Plugin.AutoCAD.UI;

public partial class AgentWorkflowWindow : Window
{
    private readonly AgentWorkflowRunner _runner = new(null);
    private readonly DispatcherTimer _elapsedTimer;
    private Action<string> _commandDispatcher;
    private CancellationTokenSource _cancellation;
    private AgentWorkflowCadSelection _selection;
    private bool _hasTranslationResult;
    private bool _isRunning;
    private bool _isWritingBack;
    private bool _closeWithoutPrompt;

    public ObservableCollection<AgentWorkflowTranslationRow> TranslationRows { get; } = new();

    public ObservableCollection<AgentWorkflowStageViewModel> Stages { get; } = new()
    {
        new AgentWorkflowStageViewModel(1, "prepare", "准备范围与规则"),
        new AgentWorkflowStageViewModel(2, "draft", "生成翻译初稿"),
        new AgentWorkflowStageViewModel(3, "validate", "运行本地质量检查"),
        new AgentWorkflowStageViewModel(4, "repair", "定向修正失败项"),
        new AgentWorkflowStageViewModel(5, "revalidate", "再次质量检查")
    };

    public AgentWorkflowWindow(Action<string> commandDispatcher)
    {
        _commandDispatcher = commandDispatcher ?? throw new ArgumentNullException(nameof(commandDispatcher));
        InitializeComponent();
        DataContext = this;
        _elapsedTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(400)
        };
        _elapsedTimer.Tick += (_, _) =>
        {
            foreach (var stage in Stages)
            {
                stage.RefreshElapsed();
            }
        };
        Closing += OnWindowClosing;
        Closed += OnWindowClosed;
        ResetStages();
        UpdateActionButtons();
    }

    internal void SetCommandDispatcher(Action<string> commandDispatcher)
    {
        _commandDispatcher = commandDispatcher ?? throw new ArgumentNullException(nameof(commandDispatcher));
    }

    internal void ApplyCadSelection(AgentWorkflowCadSelection selection)
    {
        if (_isRunning || _isWritingBack)
        {
            ReportSelectionFailure("当前工作流正在运行，暂不能替换框选内容。");
            return;
        }

        _selection = selection;
        _hasTranslationResult = false;
        TranslationRows.Clear();
        var order = 1;
        foreach (var unit in selection.Session.Units)
        {
            var row = new AgentWorkflowTranslationRow(
                order++,
                unit.UnitId,
                unit.SourceEntity.ObjectHandle,
                unit.SourceEntity.ObjectType,
                string.IsNullOrWhiteSpace(unit.NormalizedText) ? unit.SourceText : unit.NormalizedText,
                unit.SourceText);
            row.PropertyChanged += OnTranslationRowChanged;
            TranslationRows.Add(row);
        }

        ResetStages();
        LogTextBox.Clear();
        OverallStatusText.Text = "已提取原文，等待翻译";
        SelectionContextText.Text = Path.GetFileName(selection.DrawingName)
                                    + " · " + selection.SourceLanguage + " → " + selection.TargetLanguage
                                    + " · " + selection.Session.Units.Count + " 条";
        WorkspacePromptText.Text = "已从图纸提取原文。检查范围后，点击“开始质量翻译”。";
        ResultText.Text = "图纸尚未修改。翻译将使用当前客户端模型和快速翻译设置。";
        AppendLog("已接收图纸框选文字：" + selection.Session.Units.Count + " 条。");
        if (TranslationRows.Count > 0)
        {
            TranslationGrid.SelectedIndex = 0;
        }
        RefreshWorkbenchSummary();
        UpdateActionButtons();
        Activate();
    }

    internal void ReportSelectionFailure(string message)
    {
        OverallStatusText.Text = "框选未完成";
        ResultText.Text = message;
        AppendLog(message);
        UpdateActionButtons();
    }

    internal void ApplyWritebackReport(AgentWorkflowWritebackReport report)
    {
        _isWritingBack = false;
        TranslationGrid.IsReadOnly = !_hasTranslationResult;
        OverallStatusText.Text = report.Success ? "译文已回写" : "回写未完成";
        ResultText.Text = report.Message;
        AppendLog(report.Message);
        foreach (var detail in report.Details)
        {
            AppendLog("  - " + detail);
        }
        UpdateActionButtons();
        MessageBox.Show(
            report.Message,
            "同文 · 工作流翻译工作台",
            MessageBoxButton.OK,
            report.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    internal void CloseForShutdown()
    {
        _closeWithoutPrompt = true;
        _cancellation?.Cancel();
        _runner.Cancel();
        Close();
    }

    private void SelectButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isRunning || _isWritingBack)
        {
            return;
        }

        try
        {
            OverallStatusText.Text = "请在图纸中框选文字";
            ResultText.Text = "正在等待 AutoCAD 框选。完成选择前不会修改图纸。";
            AppendLog("已请求 AutoCAD 框选文字。");
            _commandDispatcher("TW_AGENT_WORKFLOW_SELECT");
        }
        catch (System.Exception ex)
        {
            ReportSelectionFailure("无法启动框选命令：" + ex.Message);
        }
    }

    private async void TranslateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selection == null || _isRunning || _isWritingBack)
        {
            return;
        }

        var confirmed = MessageBox.Show(
            "将把当前图纸框选的 " + _selection.Session.Units.Count + " 条文字发送给当前配置的模型服务。\n\n" +
            "模型只返回候选译文，不会自动写入图纸。是否继续？",
            "同文 · 开始质量翻译",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information,
            MessageBoxResult.No);
        if (confirmed != MessageBoxResult.Yes)
        {
            return;
        }

        ResetTranslationResults();
        SetRunningState(true);
        _cancellation = new CancellationTokenSource();
        AppendLog("开始质量翻译：" + _selection.SourceLanguage + " → " + _selection.TargetLanguage + "。");
        try
        {
            var exitCode = await _runner.RunAsync(
                AgentWorkflowMode.Live,
                OnWorkflowEvent,
                line => PostToUi(() => AppendLog(line)),
                _selection.SerializeWorkflowInput(),
                _cancellation.Token).ConfigureAwait(true);
            if (exitCode != 0 && !_hasTranslationResult)
            {
                MarkFailed("工作流程序返回退出码 " + exitCode + "。请展开运行日志查看原因。");
            }
        }
        catch (OperationCanceledException)
        {
            MarkCanceled();
        }
        catch (System.IO.FileNotFoundException ex)
        {
            MarkFailed(ex.Message);
        }
        catch (System.Exception ex)
        {
            MarkFailed("无法运行工作流：" + ex.Message);
        }
        finally
        {
            _cancellation?.Dispose();
            _cancellation = null;
            SetRunningState(false);
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_isRunning)
        {
            return;
        }

        OverallStatusText.Text = "正在取消翻译…";
        AppendLog("用户请求取消翻译。正在终止独立工作流进程……");
        _cancellation?.Cancel();
        _runner.Cancel();
    }

    private void WritebackButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selection == null || !_hasTranslationResult || _isRunning || _isWritingBack)
        {
            return;
        }

        var included = TranslationRows
            .Where(item => item.IsIncluded && !string.IsNullOrWhiteSpace(item.TargetText))
            .ToArray();
        if (included.Length == 0)
        {
            MessageBox.Show(
                "请至少勾选一条非空译文。",
                "同文 · 确认回写",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var confirmed = MessageBox.Show(
            "即将把 " + included.Length + " 条已确认译文写入新译文图层。\n\n" +
            "• 原文对象保持不变\n" +
            "• 回写前会重新检查原文是否变化\n" +
            "• 已存在的同文译文会更新\n" +
            "• 可使用 AutoCAD UNDO 撤销\n\n" +
            "确定继续吗？",
            "同文 · 确认并回写",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (confirmed != MessageBoxResult.Yes)
        {
            return;
        }

        var confirmedSession = BuildConfirmedSession(_selection, included);
        var request = new AgentWorkflowWritebackRequest(_selection, confirmedSession);
        if (!AgentWorkflowWindowManager.Instance.TryQueueWriteback(request))
        {
            MarkFailed("已有回写请求正在处理，请稍后再试。");
            return;
        }

        _isWritingBack = true;
        TranslationGrid.IsReadOnly = true;
        OverallStatusText.Text = "正在安全回写…";
        ResultText.Text = "正在 AutoCAD 命令线程中重新检查原文并写入译文图层。";
        AppendLog("用户已确认 " + included.Length + " 条译文，提交安全回写。");
        UpdateActionButtons();
        try
        {
            _commandDispatcher("TW_AGENT_WORKFLOW_WRITEBACK");
        }
        catch (System.Exception ex)
        {
            AgentWorkflowWindowManager.Instance.CancelQueuedWriteback(request);
            _isWritingBack = false;
            MarkFailed("无法启动回写命令：" + ex.Message);
        }
    }

    private static TranslationSession BuildConfirmedSession(
        AgentWorkflowCadSelection selection,
        IReadOnlyList<AgentWorkflowTranslationRow> included)
    {
        var includedById = included.ToDictionary(
            item => item.UnitId,
            StringComparer.Ordinal);
        var units = selection.Session.Units
            .Where(unit => includedById.ContainsKey(unit.UnitId))
            .Select(unit =>
            {
                var row = includedById[unit.UnitId];
                var findings = row.QaFindings
                    .Select(finding => new QaFinding(finding.Code, finding.Severity, finding.Message))
                    .ToArray();
                return Pelrenor.Core.Translation.TranslationResultSafety.MarkTargetCurrent(unit with
                {
                    TargetText = row.TargetText.Trim(),
                    Status = TranslationUnitStatus.Approved,
                    QaFindings = findings,
                    TranslationSource = row.WasEdited ? "manual" : row.TranslationSource,
                    Confidence = null
                });
            })
            .ToArray();
        return selection.Session with
        {
            Units = units,
            TargetLanguage = selection.TargetLanguage
        };
    }

    private void OnWorkflowEvent(AgentWorkflowEvent workflowEvent)
    {
        PostToUi(() => ApplyWorkflowEvent(workflowEvent));
    }

    private void ApplyWorkflowEvent(AgentWorkflowEvent workflowEvent)
    {
        AppendLog(FormatLogLine(workflowEvent));
        switch (workflowEvent.Kind)
        {
            case "run_started":
                OverallStatusText.Text = "工作流运行中";
                ResultText.Text = workflowEvent.Message ?? "真实翻译已开始。";
                break;
            case "progress":
                ApplyStageProgress(workflowEvent);
                break;
            case "result":
                ApplyTranslationResult(workflowEvent);
                break;
            case "failed":
                MarkFailed(workflowEvent.Message ?? "工作流失败。");
                break;
            case "canceled":
                MarkCanceled();
                break;
        }
    }

    private void ApplyTranslationResult(AgentWorkflowEvent workflowEvent)
    {
        var unitsById = (workflowEvent.Units ?? Array.Empty<AgentWorkflowUnitResult>())
            .ToDictionary(unit => unit.UnitId, StringComparer.Ordinal);
        var updated = 0;
        foreach (var row in TranslationRows)
        {
            if (unitsById.TryGetValue(row.UnitId, out var result))
            {
                row.ApplyTranslation(result);
                if (row.HasTranslation)
                {
                    updated++;
                }
            }
        }

        _hasTranslationResult = updated > 0;
        CompleteRemainingStages();
        OverallStatusText.Text = string.Equals(workflowEvent.Outcome, "Passed", StringComparison.Ordinal)
            ? "翻译完成，等待确认"
            : "翻译完成，请检查问题";
        WorkspacePromptText.Text = "工作流译文已返回。双击译文单元格或使用右侧编辑区修改，再勾选需要回写的条目。";
        ResultText.Text = (workflowEvent.Message ?? "工作流已完成。") + " 已返回 " + updated + " 条可确认译文。";
        RefreshWorkbenchSummary();
        UpdateActionButtons();
    }

    private void ApplyStageProgress(AgentWorkflowEvent workflowEvent)
    {
        var stageKey = ResolveStageKey(workflowEvent);
        var stage = Stages.FirstOrDefault(item => string.Equals(item.Key, stageKey, StringComparison.Ordinal));
        if (stage == null)
        {
            return;
        }

        if (string.Equals(workflowEvent.Status, "started", StringComparison.Ordinal))
        {
            stage.MarkRunning();
        }
        else if (string.Equals(workflowEvent.Status, "completed", StringComparison.Ordinal))
        {
            stage.MarkCompleted(workflowEvent.ElapsedMilliseconds);
        }
        else if (string.Equals(workflowEvent.Status, "failed", StringComparison.Ordinal))
        {
            stage.MarkFailed(workflowEvent.Message);
        }

        if (string.Equals(workflowEvent.Status, "summary", StringComparison.Ordinal))
        {
            stage.SetSummary(
                workflowEvent.Message,
                workflowEvent.IssueCount,
                workflowEvent.ElapsedMilliseconds);
            ApplyStageUnits(stageKey, workflowEvent.Units ?? Array.Empty<AgentWorkflowUnitResult>());
        }
        RefreshWorkflowSummary();
    }

    private void ApplyStageUnits(string stageKey, IReadOnlyList<AgentWorkflowUnitResult> units)
    {
        if (units.Count == 0)
        {
            return;
        }

        var unitsById = units.ToDictionary(unit => unit.UnitId, StringComparer.Ordinal);
        foreach (var row in TranslationRows)
        {
            if (!unitsById.TryGetValue(row.UnitId, out var result))
            {
                continue;
            }

            switch (stageKey)
            {
                case "draft":
                    row.ApplyDraft(result);
                    break;
                case "validate":
                    row.ApplyValidation(result, isRevalidation: false);
                    break;
                case "repair":
                    row.ApplyRepair(result);
                    break;
                case "revalidate":
                    row.ApplyValidation(result, isRevalidation: true);
                    break;
            }
        }

        RefreshWorkbenchSummary();
    }

    private static string ResolveStageKey(AgentWorkflowEvent workflowEvent)
    {
        return string.Equals(workflowEvent.Stage, "validate", StringComparison.Ordinal) && workflowEvent.RepairRound > 0
            ? "revalidate" : workflowEvent.Stage ?? string.Empty;
    }

    private void CompleteRemainingStages()
    {
        foreach (var stage in Stages)
        {
            if (stage.IsWaiting)
            {
                stage.MarkSkipped("本次运行没有进入此步骤");
            }
        }
    }

    private void ResetTranslationResults()
    {
        _hasTranslationResult = false;
        TranslationGrid.IsReadOnly = true;
        foreach (var row in TranslationRows)
        {
            row.ClearTranslation();
        }

        ResetStages();
        LogTextBox.Clear();
        ResultText.Text = "已把框选文字交给独立工作流，等待真实模型返回。";
        WorkspacePromptText.Text = "工作流正在生成初稿并检查质量；表格会按步骤更新，图纸尚未修改。";
        WorkflowSummaryText.Text = "正在准备";
        RefreshWorkbenchSummary();
    }

    private void ResetStages()
    {
        foreach (var stage in Stages)
        {
            stage.Reset();
        }
    }

    private void MarkCanceled()
    {
        var runningStage = Stages.FirstOrDefault(stage => stage.IsRunning);
        runningStage?.MarkCanceled();
        OverallStatusText.Text = "翻译已取消";
        ResultText.Text = "翻译已取消，图纸没有被修改。";
        WorkspacePromptText.Text = "可以重新开始翻译，或重新框选文字。";
        AppendLog("翻译已取消，图纸未修改。");
    }

    private void MarkFailed(string message)
    {
        var runningStage = Stages.FirstOrDefault(stage => stage.IsRunning);
        runningStage?.MarkFailed(message);
        OverallStatusText.Text = "操作失败";
        ResultText.Text = message;
        AppendLog(message);
    }

    private void SetRunningState(bool running)
    {
        _isRunning = running;
        TranslationGrid.IsReadOnly = running || _isWritingBack || !_hasTranslationResult;
        RunProgressBar.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        if (running)
        {
            _elapsedTimer.Start();
        }
        else
        {
            _elapsedTimer.Stop();
        }
        RefreshWorkflowSummary();
        UpdateActionButtons();
    }

    private void RefreshWorkbenchSummary()
    {
        RowCountText.Text = TranslationRows.Count.ToString();
        TranslatedCountText.Text = TranslationRows.Count(row => row.HasTranslation).ToString();
        RepairedCountText.Text = TranslationRows.Count(row => row.WasRepaired).ToString();
        IssueCountText.Text = TranslationRows.Count(row => row.HasQaIssues).ToString();
    }

    private void RefreshWorkflowSummary()
    {
        if (_isRunning)
        {
            var completed = Stages.Count(stage => string.Equals(stage.StatusText, "完成", StringComparison.Ordinal)
                                               || string.Equals(stage.StatusText, "未执行", StringComparison.Ordinal));
            WorkflowSummaryText.Text = $"已完成 {completed} / {Stages.Count}";
        }
        else
        {
            WorkflowSummaryText.Text = _hasTranslationResult ? "运行结束" : "等待开始";
        }
    }

    private void UpdateActionButtons()
    {
        SelectButton.IsEnabled = !_isRunning && !_isWritingBack;
        TranslateButton.IsEnabled = _selection != null && !_isRunning && !_isWritingBack;
        CancelButton.IsEnabled = _isRunning;
        WritebackButton.IsEnabled = _hasTranslationResult
            && !_isRunning
            && !_isWritingBack
            && TranslationRows.Any(item => item.IsIncluded && !string.IsNullOrWhiteSpace(item.TargetText));
    }

    private void OnTranslationRowChanged(object sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
    {
        if (string.Equals(eventArgs.PropertyName, nameof(AgentWorkflowTranslationRow.TargetText), StringComparison.Ordinal)
            || string.Equals(eventArgs.PropertyName, nameof(AgentWorkflowTranslationRow.IsIncluded), StringComparison.Ordinal)
            || string.Equals(eventArgs.PropertyName, nameof(AgentWorkflowTranslationRow.HasTranslation), StringComparison.Ordinal)
            || string.Equals(eventArgs.PropertyName, nameof(AgentWorkflowTranslationRow.WasRepaired), StringComparison.Ordinal)
            || string.Equals(eventArgs.PropertyName, nameof(AgentWorkflowTranslationRow.QaSummary), StringComparison.Ordinal))
        {
            RefreshWorkbenchSummary();
            UpdateActionButtons();
        }
    }

    private void PostToUi(System.Action action)
    {
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }

        Dispatcher.BeginInvoke(action, DispatcherPriority.Normal);
    }

    private void AppendLog(string message)
    {
        LogTextBox.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + message + System.Environment.NewLine);
        LogTextBox.ScrollToEnd();
    }

    private static string FormatLogLine(AgentWorkflowEvent workflowEvent)
    {
        var stage = workflowEvent.StageName ?? workflowEvent.Kind;
        return stage + " [" + (workflowEvent.Status ?? string.Empty) + "] " + (workflowEvent.Message ?? string.Empty);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void TranslationGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (TranslationGrid.SelectedItem != null)
        {
            TranslationGrid.ScrollIntoView(TranslationGrid.SelectedItem);
        }
    }

    private void RestoreWorkflowTargetButton_Click(object sender, RoutedEventArgs e)
    {
        if (TranslationGrid.SelectedItem is AgentWorkflowTranslationRow row)
        {
            row.RestoreWorkflowTarget();
        }
    }

    private void PreviousRowButton_Click(object sender, RoutedEventArgs e)
    {
        MoveSelection(-1);
    }

    private void NextRowButton_Click(object sender, RoutedEventArgs e)
    {
        MoveSelection(1);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
        {
            if (e.Key == Key.Up)
            {
                MoveSelection(-1);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Down)
            {
                MoveSelection(1);
                e.Handled = true;
                return;
            }
        }

        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            TranslationGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
            TranslationGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            MoveSelection(1);
            e.Handled = true;
        }
    }

    private void MoveSelection(int offset)
    {
        if (TranslationRows.Count == 0)
        {
            return;
        }

        var current = TranslationGrid.SelectedIndex < 0 ? 0 : TranslationGrid.SelectedIndex;
        var target = Math.Max(0, Math.Min(TranslationRows.Count - 1, current + offset));
        TranslationGrid.SelectedIndex = target;
        TranslationGrid.ScrollIntoView(TranslationRows[target]);
        TranslationGrid.Focus();
    }

    private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_closeWithoutPrompt)
        {
            return;
        }

        if (_isWritingBack)
        {
            MessageBox.Show(
                "译文正在 AutoCAD 命令线程中回写，请等待完成后再关闭窗口。",
                "同文 · 工作流翻译工作台",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            e.Cancel = true;
            return;
        }

        if (!_isRunning)
        {
            return;
        }

        var confirmed = MessageBox.Show(
            "翻译仍在运行。关闭窗口会终止独立工作流进程，图纸不会被修改。是否继续？",
            "同文 · 工作流翻译工作台",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (confirmed != MessageBoxResult.Yes)
        {
            e.Cancel = true;
            return;
        }

        _closeWithoutPrompt = true;
        _cancellation?.Cancel();
        _runner.Cancel();
    }

    private void OnWindowClosed(object sender, System.EventArgs e)
    {
        _elapsedTimer.Stop();
        _runner.Dispose();
        _cancellation?.Dispose();
        foreach (var row in TranslationRows)
        {
            row.PropertyChanged -= OnTranslationRowChanged;
        }
    }
}
#endif
