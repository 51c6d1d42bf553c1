/*
 * Runs one complete diagnostic pass. It optionally loads a baseline report and resolves the
 * provider. It then runs the network checks followed by the Windows policy checks, and merges
 * their steps into one report with a recomputed overall status. Finally it writes the report files
 * and compares the result against the baseline when one was given. The returned record carries the
 * final report, the written file paths, the baseline and the comparison.
 */
using Pelrenor.Core.Diagnostics;
using Pelrenor.Core.Translation;
using System.Linq;

namespace Pelrenor.Diagnostics.Wpf;

public sealed record DiagnosticExecutionResult(
    TranslationDiagnosticReport Report,
    DiagnosticReportFiles Files,
    TranslationDiagnosticReport? Baseline,
    TranslationDiagnosticComparison? Comparison);

public sealed class DiagnosticExecutionService
{
    public async Task<DiagnosticExecutionResult> ExecuteAsync(
        DiagnosticLaunchOptions options,
        IProgress<TranslationDiagnosticStep> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);

        TranslationDiagnosticReport? baseline = null;
        if (!string.IsNullOrWhiteSpace(options.BaselinePath))
        {
            // The baseline is loaded first because its RunId goes into the diagnostic options
            // below.
            baseline = TranslationDiagnosticReportWriter.Load(options.BaselinePath);
        }

        var translatorConfig = TranslatorConfig.LoadFromP1Config(options.ConfigPath);
        // A provider given on the command line overrides the one named in the configuration file.
        var provider = string.IsNullOrWhiteSpace(options.Provider)
            ? translatorConfig.Translator
            : options.Provider;

        var diagnosticOptions = new TranslationDiagnosticOptions(
            RuntimePlatform: "standalone",
            RequestedProvider: provider,
            IncludeProviderTest: options.IncludeProviderTest,
            Elevated: WindowsSecurity.IsElevated(),
            TimeoutSeconds: options.TimeoutSeconds,
            ConfigPath: options.ConfigPath,
            BaselineRunId: baseline?.RunId);

        var networkDiagnostics = new TranslationNetworkDiagnosticService();
        var networkReport = await networkDiagnostics.RunAsync(
            translatorConfig,
            diagnosticOptions,
            progress,
            cancellationToken);

        var windowsDiagnostics = new WindowsPolicyDiagnosticService();
        // The Windows checks receive the finished network report, so they run strictly after the
        // network checks.
        var windowsSteps = await windowsDiagnostics.RunAsync(networkReport, progress, cancellationToken);
        var completeSteps = networkReport.Steps.Concat(windowsSteps).ToArray();
        var completeReport = networkReport with
        {
            Steps = completeSteps,
            OverallStatus = DetermineOverallStatus(completeSteps),
        };

        var files = TranslationDiagnosticReportWriter.Write(completeReport, options.OutputDirectory);
        var comparison = baseline is null
            ? null
            : TranslationDiagnosticComparer.Compare(baseline, completeReport);

        return new DiagnosticExecutionResult(completeReport, files, baseline, comparison);
    }

    /// <summary>
    /// Failed outranks Warning, which outranks Passed. Skipped is reported only when every step was
    /// skipped, which includes the case of no steps at all. Example: one Passed step and one
    /// Skipped step give Passed.
    /// </summary>
    private static DiagnosticStatus DetermineOverallStatus(IReadOnlyList<TranslationDiagnosticStep> steps)
    {
        if (steps.Any(step => step.Status == DiagnosticStatus.Failed))
        {
            return DiagnosticStatus.Failed;
        }

        if (steps.Any(step => step.Status == DiagnosticStatus.Warning))
        {
            return DiagnosticStatus.Warning;
        }

        return steps.All(step => step.Status == DiagnosticStatus.Skipped)
            ? DiagnosticStatus.Skipped
            : DiagnosticStatus.Passed;
    }
}
