/*
 * Starts the diagnostics tool in one of three modes chosen from the command-line arguments. A
 * parse error or a help request ends the process at once. A headless run executes the diagnostics
 * and prints the results to the parent console. Otherwise a window is shown. Exit codes are 2 for
 * bad arguments or a failed start, 1 when the overall status is Failed, and 0 otherwise.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace Pelrenor.Diagnostics.Wpf;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var parseResult = DiagnosticLaunchOptions.Parse(e.Args);
        if (!parseResult.IsValid)
        {
            // Parsing failed, so options.Headless is not available here; the raw arguments are
            // scanned instead to choose between console output and a message box.
            var headless = e.Args.Any(argument =>
                string.Equals(argument, "--headless", StringComparison.OrdinalIgnoreCase));
            if (headless)
            {
                ConsoleHost.AttachToParent();
                Console.Error.WriteLine(parseResult.ErrorMessage);
                Console.Error.WriteLine(DiagnosticLaunchOptions.Usage);
            }
            else
            {
                MessageBox.Show(
                    parseResult.ErrorMessage,
                    "同文网络诊断",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            Shutdown(2);
            return;
        }

        var options = parseResult.Options;
        // Help is checked before Headless, so "--headless --help" prints usage and exits with 0
        // without running any diagnostics.
        if (options.ShowHelp)
        {
            ConsoleHost.AttachToParent();
            Console.WriteLine(DiagnosticLaunchOptions.Usage);
            Shutdown(0);
            return;
        }

        if (options.Headless)
        {
            ConsoleHost.AttachToParent();
            Shutdown(await RunHeadlessAsync(options));
            return;
        }

        // Set explicitly so that closing the diagnostics window ends the application.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        var window = new DiagnosticsWindow(options);
        MainWindow = window;
        window.Show();
    }

    private static async Task<int> RunHeadlessAsync(DiagnosticLaunchOptions options)
    {
        try
        {
            // Each reported step becomes one console line, for example "[WARNING] Stage: Code -
            // Summary".
            var progress = new Progress<Pelrenor.Core.Diagnostics.TranslationDiagnosticStep>(step =>
            {
                Console.WriteLine($"[{step.Status.ToString().ToUpperInvariant()}] {step.Stage}: {step.Code} - {step.Summary}");
            });

            var service = new DiagnosticExecutionService();
            var result = await service.ExecuteAsync(
                options,
                progress,
                CancellationToken.None);

            Console.WriteLine("overall=" + result.Report.OverallStatus.ToString().ToLowerInvariant());
            Console.WriteLine("run_id=" + result.Report.RunId);
            Console.WriteLine("report_json=" + result.Files.JsonPath);
            Console.WriteLine("report_text=" + result.Files.TextPath);
            if (result.Comparison is not null)
            {
                Console.WriteLine("comparison=" + result.Comparison.Code);
                Console.WriteLine(result.Comparison.Summary);
            }

            // Only Failed maps to exit code 1; Warning, Skipped and Passed all exit with 0.
            return result.Report.OverallStatus == Pelrenor.Core.Diagnostics.DiagnosticStatus.Failed ? 1 : 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("diagnostic_start_failed=" + exception.GetType().Name + ": " + exception.Message);
            return 2;
        }
    }
}
