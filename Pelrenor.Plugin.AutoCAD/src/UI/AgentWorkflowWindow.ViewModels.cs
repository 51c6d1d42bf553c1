/*
 * Holds the bindable state for the agent workflow window: one row per translation unit and one
 * view model per workflow step, both raising PropertyChanged for data binding. ApplyDraft,
 * ApplyValidation, ApplyRepair and ApplyTranslation feed a row as the workflow advances. A row
 * keeps the workflow's machine text apart from what the user types, and it becomes editable only
 * after ApplyTranslation yields non-blank text. A stage view model moves among waiting, running,
 * completed, skipped, failed and canceled states through its Mark methods, which set matching
 * status text and brushes. It tracks elapsed time from its first MarkRunning.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Pelrenor.Plugin.AutoCAD.AgentWorkflow;

namespace Pelrenor.Plugin.AutoCAD.UI;

public sealed class AgentWorkflowTranslationRow : INotifyPropertyChanged
{
    private bool _hasTranslation;
    private bool _isIncluded;
    private bool _canEdit;
    private bool _wasRepaired;
    /// <summary>
    /// Set while a workflow result writes TargetText, so the setter does not report that change as
    /// a manual edit.
    /// </summary>
    private bool _isApplyingWorkflowResult;
    private string _targetText = string.Empty;
    /// <summary>
    /// Last text the workflow produced; WasEdited compares the user's TargetText against it.
    /// </summary>
    private string _machineTargetText = string.Empty;
    /// <summary>
    /// First candidate text, kept so later results can be compared with it to decide WasRepaired.
    /// </summary>
    private string _draftTargetText = string.Empty;
    private string _translationSource = string.Empty;
    private string _qaSummary = "等待大模型返回译文";
    private string _workflowStatus = "等待工作流";
    private string _changeSummary = "尚未生成候选译文";

    public AgentWorkflowTranslationRow(
        int displayIndex,
        string unitId,
        string objectHandle,
        string objectType,
        string sourceText,
        string rawSourceText)
    {
        DisplayIndex = displayIndex;
        UnitId = unitId;
        ObjectHandle = objectHandle;
        ObjectType = objectType;
        SourceText = sourceText;
        RawSourceText = rawSourceText;
    }

    public int DisplayIndex { get; }

    public string UnitId { get; }

    public string ObjectHandle { get; }

    public string ObjectType { get; }

    public string SourceText { get; }

    public string RawSourceText { get; }

    public string MachineTargetText => _machineTargetText;

    public string TranslationSource => _translationSource;

    public string DraftTargetText
    {
        get => _draftTargetText;
        private set => SetField(ref _draftTargetText, value);
    }

    public string WorkflowStatus
    {
        get => _workflowStatus;
        private set => SetField(ref _workflowStatus, value);
    }

    public string ChangeSummary
    {
        get => _changeSummary;
        private set => SetField(ref _changeSummary, value);
    }

    public AgentWorkflowQaFinding[] QaFindings { get; private set; } = [];

    public bool CanEdit
    {
        get => _canEdit;
        private set => SetField(ref _canEdit, value);
    }

    public bool WasRepaired
    {
        get => _wasRepaired;
        private set => SetField(ref _wasRepaired, value);
    }

    public bool HasQaIssues => QaFindings.Length > 0;

    /// <summary>
    /// Ordinal comparison, so a change in case or spacing alone counts as an edit. Always false
    /// while there is no translation.
    /// </summary>
    public bool WasEdited => HasTranslation
        && !string.Equals(TargetText, MachineTargetText, StringComparison.Ordinal);

    public string TargetText
    {
        get => _targetText;
        set
        {
            // SetField returns false for an unchanged value, which skips the edit bookkeeping
            // below. Null is stored as empty.
            if (!SetField(ref _targetText, value ?? string.Empty))
                return;
            OnPropertyChanged(nameof(WasEdited));
            // Only user edits on an editable row mark it as manually changed.
            if (!_isApplyingWorkflowResult && CanEdit)
            {
                WorkflowStatus = "人工已修改";
                ChangeSummary = "当前译文由你修改；正式审查状态未改变。";
            }
        }
    }

    public string QaSummary
    {
        get => _qaSummary;
        private set => SetField(ref _qaSummary, value);
    }

    public bool HasTranslation
    {
        get => _hasTranslation;
        private set => SetField(ref _hasTranslation, value);
    }

    public bool IsIncluded
    {
        get => _isIncluded;
        set => SetField(ref _isIncluded, value);
    }

    /// <summary>
    /// A draft is shown but locked: editing and inclusion are turned off, and earlier QA findings
    /// are cleared until a final translation arrives.
    /// </summary>
    public void ApplyDraft(AgentWorkflowUnitResult result)
    {
        var target = result.TargetText ?? string.Empty;
        DraftTargetText = target;
        ApplyWorkflowTarget(target, result.TranslationSource);
        HasTranslation = !string.IsNullOrWhiteSpace(target);
        CanEdit = false;
        IsIncluded = false;
        WorkflowStatus = HasTranslation ? "初稿已生成" : "初稿为空";
        ChangeSummary = "如果使用一次翻译流程，会在这一步返回当前初稿。";
        QaFindings = [];
        QaSummary = "等待本地质量检查";
        OnPropertyChanged(nameof(HasQaIssues));
    }

    /// <summary>
    /// A blank result text leaves the current target in place. The status is one of four, picked by
    /// whether any findings remain and whether this is a re-check.
    /// </summary>
    public void ApplyValidation(AgentWorkflowUnitResult result, bool isRevalidation)
    {
        if (!string.IsNullOrWhiteSpace(result.TargetText))
            ApplyWorkflowTarget(result.TargetText, result.TranslationSource);
        ApplyQaFindings(result.QaFindings ?? []);
        WorkflowStatus = QaFindings.Length == 0
            ? isRevalidation ? "再次检查通过" : "初次检查通过"
            : isRevalidation ? "仍有质量提示" : "等待定向修正";
    }

    public void ApplyRepair(AgentWorkflowUnitResult result)
    {
        var target = result.TargetText ?? string.Empty;
        ApplyWorkflowTarget(target, result.TranslationSource);
        // True only when a non-blank draft exists and the repaired text differs from it ordinally.
        // For draft "A" and repair "A" it stays false.
        WasRepaired = !string.IsNullOrWhiteSpace(DraftTargetText)
            && !string.Equals(DraftTargetText, target, StringComparison.Ordinal);
        WorkflowStatus = "已定向修正";
        ChangeSummary = WasRepaired ? "工作流只重新处理了质量检查未通过的当前项。" : "工作流执行了定向修正，但译文内容没有变化。";
    }

    public void ApplyTranslation(AgentWorkflowUnitResult result)
    {
        var target = result.TargetText ?? string.Empty;
        // Fills the draft when no ApplyDraft ran first, so a single-pass run compares the final
        // text with itself and reports no repair.
        if (string.IsNullOrWhiteSpace(DraftTargetText))
            DraftTargetText = target;
        ApplyWorkflowTarget(target, result.TranslationSource);
        ApplyQaFindings(result.QaFindings ?? []);
        WasRepaired = !string.IsNullOrWhiteSpace(DraftTargetText)
            && !string.Equals(DraftTargetText, target, StringComparison.Ordinal);
        HasTranslation = !string.IsNullOrWhiteSpace(_machineTargetText);
        CanEdit = HasTranslation;
        IsIncluded = HasTranslation;
        // A severity of "error" or "blocker", in any letter case, counts as blocking. Blocking
        // outranks a repair when the status is chosen.
        var hasBlockingProblem = QaFindings.Any(finding =>
            string.Equals(finding.Severity, "error", StringComparison.OrdinalIgnoreCase)
            || string.Equals(finding.Severity, "blocker", StringComparison.OrdinalIgnoreCase));
        WorkflowStatus = hasBlockingProblem ? "需要人工处理" : WasRepaired ? "已自动修正" : "工作流完成";
        ChangeSummary = WasRepaired ? "初稿与最终译文不同；右侧保留初稿供比较。" : "初稿通过检查，没有再次交给模型修正。";
    }

    /// <summary>
    /// Puts the workflow's final text back without marking the row as manually edited. Does nothing
    /// before the row is editable.
    /// </summary>
    public void RestoreWorkflowTarget()
    {
        if (!CanEdit)
            return;

        _isApplyingWorkflowResult = true;
        try
        {
            TargetText = MachineTargetText;
        }
        finally
        {
            _isApplyingWorkflowResult = false;
        }

        WorkflowStatus = WasRepaired ? "已自动修正" : "工作流完成";
        ChangeSummary = "已恢复工作流最终译文。";
        // Raised again because the setter raises WasEdited only when TargetText actually changed.
        OnPropertyChanged(nameof(WasEdited));
    }

    /// <summary>
    /// Returns the row to its constructed state. Backing fields set directly need the explicit
    /// notifications at the end.
    /// </summary>
    public void ClearTranslation()
    {
        _machineTargetText = string.Empty;
        DraftTargetText = string.Empty;
        _translationSource = string.Empty;
        QaFindings = [];
        _isApplyingWorkflowResult = true;
        try
        {
            TargetText = string.Empty;
        }
        finally
        {
            _isApplyingWorkflowResult = false;
        }

        HasTranslation = false;
        CanEdit = false;
        WasRepaired = false;
        IsIncluded = false;
        QaSummary = "等待大模型返回译文";
        WorkflowStatus = "等待工作流";
        ChangeSummary = "尚未生成候选译文";
        OnPropertyChanged(nameof(MachineTargetText));
        OnPropertyChanged(nameof(TranslationSource));
        OnPropertyChanged(nameof(WasEdited));
        OnPropertyChanged(nameof(HasQaIssues));
    }

    private void ApplyWorkflowTarget(string target, string? source)
    {
        _machineTargetText = target;
        _translationSource = source ?? string.Empty;
        _isApplyingWorkflowResult = true;
        try
        {
            TargetText = target;
        }
        finally
        {
            _isApplyingWorkflowResult = false;
        }
        OnPropertyChanged(nameof(MachineTargetText));
        OnPropertyChanged(nameof(TranslationSource));
        OnPropertyChanged(nameof(WasEdited));
    }

    /// <summary>
    /// With five findings, the summary joins the first two messages with a full-width semicolon and
    /// appends the remaining count, 3. With no findings it shows the no-problems text.
    /// </summary>
    private void ApplyQaFindings(AgentWorkflowQaFinding[] findings)
    {
        QaFindings = findings;
        QaSummary = QaFindings.Length == 0
            ? "本地质量检查未发现问题"
            : string.Join(
                "；",
                QaFindings.Take(2).Select(finding => finding.Message))
                + (QaFindings.Length > 2 ? $"；另有 {QaFindings.Length - 2} 项" : string.Empty);
        // HasQaIssues is computed from QaFindings, whose setter raises no event, so it is
        // announced here.
        OnPropertyChanged(nameof(HasQaIssues));
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed class AgentWorkflowStageViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Shared by all stages. The waiting brush also serves skipped steps, and the failed brush also
    /// serves canceled ones.
    /// </summary>
    private static readonly Brush WaitingBrush = new SolidColorBrush(Color.FromRgb(148, 163, 184));
    private static readonly Brush RunningBrush = new SolidColorBrush(Color.FromRgb(37, 99, 235));
    private static readonly Brush CompletedBrush = new SolidColorBrush(Color.FromRgb(22, 163, 74));
    private static readonly Brush FailedBrush = new SolidColorBrush(Color.FromRgb(220, 38, 38));

    /// <summary>
    /// Start time of the current run. It is null when the step is not running, which makes
    /// RefreshElapsed a no-op.
    /// </summary>
    private DateTime? _startedAtUtc;
    private string _statusText = "等待中";
    private string _summary = "等待工作流进入此步骤";
    private string _durationText = "—";
    private string _issueText = string.Empty;
    private Brush _statusBrush = WaitingBrush;
    private Brush _indicatorBrush = WaitingBrush;

    public AgentWorkflowStageViewModel(int stepNumber, string key, string name)
    {
        StepNumber = stepNumber;
        Key = key;
        Name = name;
    }

    public int StepNumber { get; }

    public string Key { get; }

    public string Name { get; }

    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    public string Summary
    {
        get => _summary;
        private set => SetField(ref _summary, value);
    }

    public string DurationText
    {
        get => _durationText;
        private set => SetField(ref _durationText, value);
    }

    public string IssueText
    {
        get => _issueText;
        private set => SetField(ref _issueText, value);
    }

    public Brush StatusBrush
    {
        get => _statusBrush;
        private set => SetField(ref _statusBrush, value);
    }

    public Brush IndicatorBrush
    {
        get => _indicatorBrush;
        private set => SetField(ref _indicatorBrush, value);
    }

    /// <summary>
    /// IsWaiting and IsRunning match StatusText against the exact literals that Reset and
    /// MarkRunning assign, so those strings must change together. These computed flags raise no
    /// change event of their own.
    /// </summary>
    public bool IsWaiting => string.Equals(StatusText, "等待中", StringComparison.Ordinal);

    public bool IsRunning => string.Equals(StatusText, "运行中", StringComparison.Ordinal);

    public void Reset()
    {
        _startedAtUtc = null;
        StatusText = "等待中";
        Summary = "等待工作流进入此步骤";
        DurationText = "—";
        IssueText = string.Empty;
        StatusBrush = WaitingBrush;
        IndicatorBrush = WaitingBrush;
    }

    public void MarkRunning()
    {
        // Keeps the first start time when MarkRunning repeats, so the duration counts from the
        // step's first start.
        _startedAtUtc ??= DateTime.UtcNow;
        StatusText = "运行中";
        Summary = "正在执行…";
        StatusBrush = RunningBrush;
        IndicatorBrush = RunningBrush;
    }

    public void SetSummary(string? summary, int issueCount, long elapsedMilliseconds)
    {
        Summary = string.IsNullOrWhiteSpace(summary) ? "步骤已返回摘要" : summary;
        IssueText = issueCount > 0 ? $"问题 {issueCount} 项" : "无严重问题";
        // A zero or negative time leaves the previous duration in place, such as a live
        // RefreshElapsed value.
        if (elapsedMilliseconds > 0)
            DurationText = FormatDuration(elapsedMilliseconds);
    }

    public void MarkCompleted(long elapsedMilliseconds)
    {
        _startedAtUtc = null;
        StatusText = "完成";
        // Replaces only the running placeholder, so a summary already set by SetSummary is kept.
        if (string.Equals(Summary, "正在执行…", StringComparison.Ordinal))
            Summary = "步骤执行完成";
        DurationText = FormatDuration(elapsedMilliseconds);
        StatusBrush = CompletedBrush;
        IndicatorBrush = CompletedBrush;
    }

    public void MarkSkipped(string summary)
    {
        _startedAtUtc = null;
        StatusText = "未执行";
        Summary = summary;
        DurationText = "—";
        StatusBrush = WaitingBrush;
        IndicatorBrush = WaitingBrush;
    }

    /// <summary>
    /// Failure and cancel stop the clock but keep the last shown duration.
    /// </summary>
    public void MarkFailed(string message)
    {
        _startedAtUtc = null;
        StatusText = "失败";
        Summary = string.IsNullOrWhiteSpace(message) ? "步骤执行失败" : message;
        StatusBrush = FailedBrush;
        IndicatorBrush = FailedBrush;
    }

    public void MarkCanceled()
    {
        _startedAtUtc = null;
        StatusText = "已取消";
        Summary = "用户终止了本次翻译";
        StatusBrush = FailedBrush;
        IndicatorBrush = FailedBrush;
    }

    public void RefreshElapsed()
    {
        if (_startedAtUtc is null)
            return;
        var elapsed = (long)(DateTime.UtcNow - _startedAtUtc.Value).TotalMilliseconds;
        DurationText = FormatDuration(elapsed);
    }

    /// <summary>
    /// Below one second this shows whole milliseconds; otherwise it shows seconds with one decimal.
    /// So 999 stays in milliseconds and 1530 becomes 1.5 seconds.
    /// </summary>
    private static string FormatDuration(long elapsedMilliseconds)
    {
        if (elapsedMilliseconds < 1000)
            return $"{elapsedMilliseconds} 毫秒";
        return $"{elapsedMilliseconds / 1000d:0.0} 秒";
    }

    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
