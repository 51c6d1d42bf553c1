/*
 * Hosts a diagnostic run in a window. On load it shows the privilege level and picks the provider.
 * A run resets the view, streams step progress into a stage-keyed list, and on completion paints
 * the overall status, the summary and the saved report path. The run's cancellation source doubles
 * as the busy flag. The last completed result feeds the follow-up actions: an elevated re-run of
 * the same executable with the saved report as baseline, exporting the report elsewhere, and
 * opening its folder; these stay disabled until a run completes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Pelrenor.Core.Diagnostics;
using Pelrenor.Core.Translation;

namespace Pelrenor.Diagnostics.Wpf;

public partial class DiagnosticsWindow : Window
{
    /// <summary>
    /// Launch-time options; each run copies them with only the provider replaced by the current
    /// selection.
    /// </summary>
    private readonly DiagnosticLaunchOptions _launchOptions;
    /// <summary>
    /// Maps a stage to its row in Steps, so repeated progress for one stage updates that row; keys
    /// compare case-insensitively.
    /// </summary>
    private readonly Dictionary<string, DiagnosticStepItem> _stepByStage = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This is non-null only while a run is in progress, and RunDiagnosticAsync uses that to reject
    /// a second concurrent run.
    /// </summary>
    private CancellationTokenSource? _runCancellation;
    /// <summary>
    /// Holds the result of the last completed run; it is cleared when each run starts, so a
    /// cancelled or failed run leaves it null.
    /// </summary>
    private DiagnosticExecutionResult? _lastResult;

    public DiagnosticsWindow(DiagnosticLaunchOptions launchOptions)
    {
        _launchOptions = launchOptions;
        // Steps is created before InitializeComponent and DataContext because the getter-only
        // property raises no change notification, so bindings must find the collection already in
        // place.
        Steps = [];
        InitializeComponent();
        DataContext = this;
        ProviderComboBox.ItemsSource = ProviderChoice.All;
        Loaded += DiagnosticsWindow_Loaded;
    }

    public ObservableCollection<DiagnosticStepItem> Steps { get; }

    private void DiagnosticsWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        var isElevated = WindowsSecurity.IsElevated();
        PrivilegeTextBlock.Text = isElevated ? "管理员权限" : "普通权限";
        PrivilegeBadge.Background = new SolidColorBrush(isElevated ? Color.FromRgb(254, 243, 199) : Color.FromRgb(238, 242, 246));
        EnvironmentTextBlock.Text = isElevated ? "独立进程 · 管理员复测" : "独立进程 · 默认权限";
        ConfigPathTextBlock.Text = _launchOptions.ConfigPath;
        var config = TranslatorConfig.LoadFromP1Config(_launchOptions.ConfigPath);
        // An explicit provider option wins over the config's translator; if normalization yields
        // null, the default code is selected.
        var provider = string.IsNullOrWhiteSpace(_launchOptions.Provider) ? config.Translator : _launchOptions.Provider;
        ProviderComboBox.SelectedValue = DiagnosticLaunchOptions.NormalizeProvider(provider) ?? "deepseek";

        if (_launchOptions.AutoRun)
        {
            // The run is queued on the dispatcher instead of awaited, so the Loaded handler
            // returns first; a click arriving meanwhile is harmless because RunDiagnosticAsync
            // ignores calls while a run is active.
            _ = Dispatcher.BeginInvoke(new Action(async () => await RunDiagnosticAsync()));
        }
    }

    private async void RunButton_Click(object sender, RoutedEventArgs e)
    {
        await RunDiagnosticAsync();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        _runCancellation?.Cancel();
    }

    private async Task RunDiagnosticAsync()
    {
        if (_runCancellation is not null)
        {
            return;
        }

        _runCancellation = new CancellationTokenSource();
        _lastResult = null;
        // _lastResult is cleared before SetRunningState, so the export, folder and elevated
        // buttons are disabled for the whole run.
        SetRunningState(true);
        Steps.Clear();
        _stepByStage.Clear();
        StepCountTextBlock.Text = "正在诊断";
        FooterTextBlock.Text = "正在执行分阶段网络检查";
        OverallTextBlock.Text = "运行中";
        SummaryTextBlock.Text = "";
        ReportPathTextBlock.Text = "运行后自动保存";
        ComparisonPanel.Visibility = Visibility.Collapsed;

        try
        {
            // A selected value that is not a string falls back to the default provider code.
            var provider = ProviderComboBox.SelectedValue as string ?? "deepseek";
            var options = _launchOptions with { Provider = provider };
            // Progress<T> captures the synchronization context it is created on, so UpdateStep
            // runs on the UI thread even if the service reports from another thread.
            var progress = new Progress<TranslationDiagnosticStep>(UpdateStep);
            _lastResult = await new DiagnosticExecutionService().ExecuteAsync(options, progress, _runCancellation.Token);
            ApplyResult(_lastResult);
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves _lastResult null, so the follow-up buttons stay disabled after
            // the finally block.
            FooterTextBlock.Text = "诊断已取消";
            OverallTextBlock.Text = "已取消";
            SummaryTextBlock.Text = "未生成完整报告。";
        }
        catch (Exception ex)
        {
            // Any other failure shows its message as the summary and paints the overall badge in
            // the failed colours.
            FooterTextBlock.Text = "无法完成诊断";
            OverallTextBlock.Text = "启动失败";
            OverallBadge.Background = new SolidColorBrush(Color.FromRgb(254, 226, 226));
            OverallTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(194, 65, 59));
            SummaryTextBlock.Text = ex.Message;
        }
        finally
        {
            // The source is disposed and cleared before SetRunningState, which re-enables buttons
            // according to whether _lastResult was set; this recomputes the states that
            // ApplyResult just set.
            _runCancellation.Dispose();
            _runCancellation = null;
            SetRunningState(false);
        }
    }

    private void UpdateStep(TranslationDiagnosticStep step)
    {
        // Example: progress for stage "dns", then "tls", then "DNS" yields two rows, the third
        // report updates the first row in place, and the count reads 2.
        if (_stepByStage.TryGetValue(step.Stage, out var existing))
        {
            existing.Update(step);
        }
        else
        {
            var item = new DiagnosticStepItem(step);
            _stepByStage[step.Stage] = item;
            Steps.Add(item);
        }

        StepCountTextBlock.Text = $"{Steps.Count} 个阶段";
    }

    private void ApplyResult(DiagnosticExecutionResult result)
    {
        var report = result.Report;
        OverallTextBlock.Text = report.OverallStatus switch
        {
            DiagnosticStatus.Passed => "全部通过",
            DiagnosticStatus.Warning => "存在警告",
            DiagnosticStatus.Failed => "诊断失败",
            _ => "已完成"
        };
        OverallBadge.Background = new SolidColorBrush(report.OverallStatus switch
        {
            DiagnosticStatus.Passed => Color.FromRgb(220, 252, 231),
            DiagnosticStatus.Warning => Color.FromRgb(254, 249, 195),
            DiagnosticStatus.Failed => Color.FromRgb(254, 226, 226),
            _ => Color.FromRgb(238, 242, 246)
        });
        OverallTextBlock.Foreground = new SolidColorBrush(report.OverallStatus switch
        {
            DiagnosticStatus.Passed => Color.FromRgb(21, 128, 61),
            DiagnosticStatus.Warning => Color.FromRgb(161, 98, 7),
            DiagnosticStatus.Failed => Color.FromRgb(194, 65, 59),
            _ => Color.FromRgb(71, 85, 105)
        });
        var failure = report.Steps.FirstOrDefault(step => step.Status == DiagnosticStatus.Failed);
        var warning = report.Steps.FirstOrDefault(step => step.Status == DiagnosticStatus.Warning);
        // The summary uses the first failed step, else the first warning, else a fixed all-clear
        // text; with one warning and one failure, the failure's summary is shown even if the
        // warning comes first.
        SummaryTextBlock.Text = failure?.Summary ?? warning?.Summary ?? "DNS、TCP、TLS、HTTPS 和供应商请求均未发现阻断。";
        ReportPathTextBlock.Text = result.Files.JsonPath;
        // Only the first eight characters of the run id are shown.
        FooterTextBlock.Text = $"诊断完成 · Run ID {report.RunId[..8]}";
        ExportButton.IsEnabled = true;
        OpenFolderButton.IsEnabled = true;
        // The elevated re-test is offered only when this process is not already elevated.
        ElevatedButton.IsEnabled = !WindowsSecurity.IsElevated();

        if (result.Comparison is not null)
        {
            // The panel is hidden at the start of every run, so it shows only when the current
            // result carries a comparison.
            ComparisonPanel.Visibility = Visibility.Visible;
            ComparisonCodeTextBlock.Text = result.Comparison.Code;
            ComparisonSummaryTextBlock.Text = result.Comparison.Summary;
        }
    }

    private void SetRunningState(bool isRunning)
    {
        RunButton.IsEnabled = !isRunning;
        CancelButton.IsEnabled = isRunning;
        ProviderComboBox.IsEnabled = !isRunning;
        ElevatedButton.IsEnabled = !isRunning && _lastResult is not null && !WindowsSecurity.IsElevated();
        ExportButton.IsEnabled = !isRunning && _lastResult is not null;
        OpenFolderButton.IsEnabled = !isRunning && _lastResult is not null;
    }

    private void ElevatedButton_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult is null)
        {
            return;
        }

        try
        {
            var executable = Environment.ProcessPath
                ?? throw new InvalidOperationException("无法定位诊断工具可执行文件。");
            // The current executable is relaunched with the runas verb, which requires
            // UseShellExecute to be true.
            var processInfo = new System.Diagnostics.ProcessStartInfo(executable)
            {
                UseShellExecute = true,
                Verb = "runas"
            };
            processInfo.ArgumentList.Add("--run");
            processInfo.ArgumentList.Add("--elevated");
            processInfo.ArgumentList.Add("--provider");
            // The new run reuses the last report's provider, writes into the folder of the last
            // JSON report, and receives that report as its baseline.
            processInfo.ArgumentList.Add(_lastResult.Report.Provider);
            processInfo.ArgumentList.Add("--config");
            processInfo.ArgumentList.Add(_launchOptions.ConfigPath);
            processInfo.ArgumentList.Add("--output");
            processInfo.ArgumentList.Add(Path.GetDirectoryName(_lastResult.Files.JsonPath)!);
            processInfo.ArgumentList.Add("--baseline");
            processInfo.ArgumentList.Add(_lastResult.Files.JsonPath);
            processInfo.ArgumentList.Add("--timeout");
            processInfo.ArgumentList.Add(_launchOptions.TimeoutSeconds.ToString());
            // The no-provider-test flag is passed only when the provider test was switched off at
            // launch.
            if (!_launchOptions.IncludeProviderTest)
            {
                processInfo.ArgumentList.Add("--no-provider-test");
            }

            System.Diagnostics.Process.Start(processInfo);
            // The returned process is not kept, so this window neither waits for nor reads the
            // elevated run's result.
            FooterTextBlock.Text = "已请求管理员复测";
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // A Win32Exception with this native code only updates the footer, while every other
            // failure, including a missing process path, shows an error box.
            FooterTextBlock.Text = "已取消管理员复测";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "无法启动管理员复测", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult is null)
        {
            return;
        }

        var dialog = new OpenFolderDialog
        {
            Title = "选择诊断报告目录",
            InitialDirectory = Path.GetDirectoryName(_lastResult.Files.JsonPath)
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var files = TranslationDiagnosticReportWriter.Write(_lastResult.Report, dialog.FolderName);
            // Replacing Files makes later folder opening and elevated re-runs use the exported
            // location; if the write throws, the previous files are kept.
            _lastResult = _lastResult with { Files = files };
            ReportPathTextBlock.Text = files.JsonPath;
            FooterTextBlock.Text = "报告已导出";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "导出报告失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult is null)
        {
            return;
        }

        // GetDirectoryName returns null for a root path and an empty string for a bare file name;
        // either case does nothing.
        var directory = Path.GetDirectoryName(_lastResult.Files.JsonPath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            return;
        }

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe")
        {
            UseShellExecute = true,
            ArgumentList = { directory }
        });
    }

    /// <summary>
    /// Fixed provider list for the combo box; RunDiagnosticAsync reads the selection back as a
    /// string code, and the window's fallback code is the first entry's Code.
    /// </summary>
    private sealed record ProviderChoice(string Code, string DisplayName)
    {
        public static IReadOnlyList<ProviderChoice> All { get; } = new ProviderChoice[]
        {
            new("deepseek", "DeepSeek"),
            new("composia_codex", "GPT-5.6 Sol（ComposiaStack）"),
            new("baidu_translator", "百度通用文本翻译"),
            new("azure_translator", "Microsoft Azure Translator"),
            new("mock", "Mock（仅测试）")
        };
    }
}
