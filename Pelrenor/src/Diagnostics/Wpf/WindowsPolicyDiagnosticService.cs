/*
 * Runs an optional Windows policy diagnostic alongside a network report. It first checks for a
 * PowerShell runtime and reports the outcome as a step. Only when that runtime is ready with a
 * usable executable path does it collect firewall, outbound-rule, Defender/service and block-event
 * output. That output is then turned into further steps.
 */
using Pelrenor.Core.Diagnostics;
using Pelrenor.RuntimePrerequisites;

namespace Pelrenor.Diagnostics.Wpf;

public sealed record WindowsPolicyDiagnosticSnapshot(WindowsPolicyCommandResult FirewallProfiles, WindowsPolicyCommandResult OutboundBlockRules, WindowsPolicyCommandResult DefenderAndServices, WindowsPolicyCommandResult RelevantBlockEvents);
public sealed record WindowsPolicyCommandResult(string Output, long DurationMilliseconds);

public sealed class WindowsPolicyDiagnosticService
{
    private readonly WindowsPolicyCollector _collector;
    private readonly PowerShellRuntimePrerequisite _runtimePrerequisite;

    /// <summary>
    /// Both dependencies are optional and default to new instances; the default prerequisite is
    /// constructed with null.
    /// </summary>
    public WindowsPolicyDiagnosticService(WindowsPolicyCollector? collector = null, PowerShellRuntimePrerequisite? runtimePrerequisite = null) { _collector = collector ?? new(); _runtimePrerequisite = runtimePrerequisite ?? new(null); }

    public async Task<IReadOnlyList<TranslationDiagnosticStep>> RunAsync(TranslationDiagnosticReport networkReport, IProgress<TranslationDiagnosticStep>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(networkReport);
        // The check runs on the thread pool; the token only stops it if cancellation happens
        // before the task starts.
        var runtime = await Task.Run(_runtimePrerequisite.Check, cancellationToken);
        var runtimeStep = BuildRuntimeStep(runtime);
        progress?.Report(runtimeStep);
        // A not-ready runtime or a blank path ends the run with the runtime step as the only
        // result.
        if (!runtime.IsReady || string.IsNullOrWhiteSpace(runtime.ExecutablePath)) return [runtimeStep];
        // The event filter is derived from the network report, so only block events relevant to it
        // are collected.
        var snapshot = await _collector.CollectAsync(WindowsPolicyCollector.BuildEventPattern(networkReport), runtime.ExecutablePath, cancellationToken);
        var steps = WindowsPolicyDiagnosticInterpreter.BuildSteps(snapshot);
        foreach (var step in steps) progress?.Report(step);
        // Returned in the same order as reported: runtime step first, then the interpreter's
        // steps.
        return [runtimeStep, .. steps];
    }

    private static TranslationDiagnosticStep BuildRuntimeStep(PowerShellRuntimeCheckResult runtime)
    {
        // Both outcomes report a duration of 0.
        if (runtime.IsReady)
            return new("powershell_runtime", "Windows 深度策略采集（可选）", DiagnosticStatus.Passed, runtime.Code, "可选的 Windows 深度策略采集已就绪。", runtime.Detail, 0);
        // A failed runtime check still yields a step, whose detail says the app's other features
        // are unaffected; the collection is optional, so the step is skipped rather than failed.
        var detail = runtime.Summary + Environment.NewLine + runtime.Detail + Environment.NewLine + "同文安装、启动、翻译和普通网络诊断不受影响。";
        return new("powershell_runtime", "Windows 深度策略采集（可选）", DiagnosticStatus.Skipped, runtime.Code, "已跳过可选的 Windows 深度策略采集。", detail, 0);
    }
}
