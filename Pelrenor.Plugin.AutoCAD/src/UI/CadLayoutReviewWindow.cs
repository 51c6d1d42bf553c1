/*
 * Hosts a WPF review window for layout candidates, with the model as its data context. Selection
 * changes in the model are forwarded to a host-supplied preview-refresh callback. A confirmed
 * writeback is handed to a second callback. The host reports progress back through the public
 * Report methods, which set the status text and its colour. Once writeback begins, a one-way flag
 * disables the grid and the writeback button and turns the remaining handlers into no-ops. A retry
 * button is shown only while a receipt is pending, and its result flows back through
 * ReportWriteback.
 */
using System.Windows;
using System.Windows.Controls;
using Pelrenor.Core.Updates;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace Pelrenor.Plugin.AutoCAD.UI;

internal partial class CadLayoutReviewWindow : Window
{
    private static readonly WpfBrush SuccessBrush = new WpfSolidColorBrush(WpfColor.FromRgb(22, 101, 52));
    private static readonly WpfBrush ErrorBrush = new WpfSolidColorBrush(WpfColor.FromRgb(185, 28, 28));
    private static readonly WpfBrush PendingBrush = new WpfSolidColorBrush(WpfColor.FromRgb(30, 64, 175));

    private readonly CadLayoutReviewModel _model;
    private readonly Action _requestPreviewRefresh;
    private readonly Func<string?> _queueWriteback;
    private readonly Func<Task<CadLayoutReviewWritebackReport>> _retryReceipt;
    /// <summary>
    /// Set either when a writeback is queued successfully or when a writeback report arrives, and
    /// never cleared, so the window cannot return to editing.
    /// </summary>
    private bool _writebackStarted;

    public CadLayoutReviewWindow(
        CadLayoutReviewModel model,
        Action requestPreviewRefresh,
        Func<string?> queueWriteback,
        Func<Task<CadLayoutReviewWritebackReport>> retryReceipt)
    {
        InitializeComponent();
        Title = PelrenorProductVersion.DisplayName + " · 版面候选预览";
        _model = model ?? throw new ArgumentNullException(nameof(model));
        _requestPreviewRefresh = requestPreviewRefresh ?? throw new ArgumentNullException(nameof(requestPreviewRefresh));
        _queueWriteback = queueWriteback ?? throw new ArgumentNullException(nameof(queueWriteback));
        _retryReceipt = retryReceipt ?? throw new ArgumentNullException(nameof(retryReceipt));
        DataContext = model;
        _model.SelectionChanged += OnSelectionChanged;
        // Unsubscribing on close stops a closed window from reacting to later model changes and
        // requesting further previews.
        Closed += (_, _) => _model.SelectionChanged -= OnSelectionChanged;
        // Gives the writeback button its initial state, disabled when the model starts with zero
        // included candidates.
        UpdateActionState();
    }

    public void ReportPreviewFailure(string message)
    {
        StatusText.Text = message;
        StatusText.Foreground = ErrorBrush;
    }

    public void ReportPreviewPending()
    {
        StatusText.Text = "正在切回 AutoCAD 命令上下文刷新图上 preview……";
        StatusText.Foreground = PendingBrush;
    }

    public void ReportPreviewRefreshed()
    {
        StatusText.Text = $"图上已显示 {_model.IncludedCount} 个绿色候选；尚未写入 CAD 译文对象。";
        StatusText.Foreground = SuccessBrush;
    }

    public void ReportWriteback(CadLayoutReviewWritebackReport report)
    {
        // Sets the lock itself because this can be reached from the retry path as well as after
        // Writeback_Click.
        _writebackStarted = true;
        ReviewGrid.IsEnabled = false;
        WritebackButton.IsEnabled = false;
        StatusText.Text = $"{report.Message} CAD 已写入 {report.AppliedCount} 项，失败 {report.FailedCount} 项，跳过 {report.SkippedCount} 项。" +
            (report.AppliedCount > 0 ? " 请在 AutoCAD 保存图纸。" : string.Empty);
        // A pending receipt takes precedence: a report with ReceiptPending true shows blue even
        // when Success is false.
        StatusText.Foreground = report.ReceiptPending ? PendingBrush : report.Success ? SuccessBrush : ErrorBrush;
        RetryReceiptButton.Visibility = report.ReceiptPending ? Visibility.Visible : Visibility.Collapsed;
        RetryReceiptButton.IsEnabled = report.ReceiptPending;
        CloseButton.Content = "完成";
        Activate();
    }

    private async void RetryReceipt_Click(object sender, RoutedEventArgs eventArgs)
    {
        RetryReceiptButton.IsEnabled = false;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the following control updates
            // require.
            var report = await _retryReceipt().ConfigureAwait(true);
            // The window may have been closed while the retry was awaited, so the report is
            // applied only while it is still visible.
            if (IsVisible)
            {
                ReportWriteback(report);
            }
        }
        catch (Exception exception)
        {
            ReportPreviewFailure("无法登记原回执：" + exception.Message);
            // Re-enabled only on failure so the user can try the receipt again; success leaves
            // ReportWriteback to decide visibility.
            RetryReceiptButton.IsEnabled = true;
        }
    }

    private void OnSelectionChanged(object? sender, EventArgs eventArgs)
    {
        // After writeback starts, selection changes neither refresh the preview nor re-enable the
        // writeback button.
        if (_writebackStarted)
        {
            return;
        }

        QueuePreviewRefresh();
        UpdateActionState();
    }

    private void RestoreRecommendations_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_writebackStarted)
        {
            return;
        }

        _model.IncludeAllRecommendations();
    }

    private void RefreshPreview_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_writebackStarted)
        {
            return;
        }

        QueuePreviewRefresh();
    }

    private void Writeback_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Also guards against a click when no candidates are included, in case the button state is
        // stale.
        if (_writebackStarted || _model.IncludedCount == 0)
        {
            return;
        }

        var decision = MessageBox.Show(
            this,
            $"即将把 {_model.IncludedCount} 个绿色 preview 候选作为 user adoption 写入新图层。\n\n" +
            "原文对象保持不变；写回前会再次校验图纸、文字和版面证据。是否继续？",
            $"{PelrenorProductVersion.DisplayName} · 确认版面候选",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (decision != MessageBoxResult.Yes)
        {
            return;
        }

        // The callback returns null when queuing succeeded, otherwise a message. On failure the
        // window stays editable so the user can adjust and retry.
        var failure = _queueWriteback();
        if (failure is not null)
        {
            ReportPreviewFailure(failure);
            return;
        }

        _writebackStarted = true;
        ReviewGrid.IsEnabled = false;
        WritebackButton.IsEnabled = false;
        StatusText.Text = "正在 AutoCAD 命令上下文中重新校验并写回……";
        StatusText.Foreground = PendingBrush;
    }

    private void Close_Click(object sender, RoutedEventArgs eventArgs)
    {
        Close();
    }

    private void QueuePreviewRefresh()
    {
        try
        {
            // Exceptions from the host callback are shown in the status line instead of escaping
            // the event handler.
            _requestPreviewRefresh();
        }
        catch (Exception exception)
        {
            ReportPreviewFailure("无法刷新图上 preview：" + exception.Message);
        }
    }

    private void UpdateActionState()
    {
        WritebackButton.IsEnabled = !_writebackStarted && _model.IncludedCount > 0;
    }
}
