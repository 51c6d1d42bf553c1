/*
 * Runs the LocalHost diagnostic as an AutoCAD command and reports its progress and outcome on the
 * active document's command line. The command first checks the update policy, then starts
 * LocalHostDiagnosticService.RunAsync with a thread-safe queue's Enqueue as the progress callback.
 * It polls the task so that queued lines are written from the command's own thread. When the task
 * ends, the rest of the queue is drained and the result is written field by field. Every line goes
 * through WriteCommandLine, and any exception from the run is logged and summarized instead of
 * propagating.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System.Collections.Concurrent;
using System.Reflection;
using Pelrenor.Core.Updates;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;
using Pelrenor.Plugin.AutoCAD.Updates;
using Serilog;

namespace Pelrenor.Plugin.AutoCAD.Commands;

[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed class LocalHostDiagnosticCommands
{
    private static readonly ILogger Log = global::Serilog.Log.ForContext<LocalHostDiagnosticCommands>();

    [CommandMethod("TW_DIAG_LOCALHOST")]
    public void DiagnoseLocalHost()
    {
        // With no active document the editor is null, so every write becomes a no-op while the
        // diagnostic still runs and logs.
        var editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
        WriteCommandLine(editor, $"{PelrenorProductVersion.DisplayName} 插件 {PelrenorProductVersion.ResolveInformationalVersion(typeof(LocalHostDiagnosticCommands).Assembly)}");
        WriteCommandLine(editor, "LocalHost 诊断开始（该命令不会弹出 UI）。");
        WriteCommandLine(editor, "阶段：检查版本策略和插件日志。");
        WriteCommandLine(editor, $"日志文件：{PluginLogging.LogFilePath}");
        try
        {
            // The policy is checked before any diagnostic work; when it refuses, only the header
            // lines have been written.
            if (!PluginUpdatePolicyManager.Instance.EnsureAvailable())
            {
                WriteCommandLine(editor, "已停止：当前版本策略不允许执行 LocalHost 诊断。");
                return;
            }

            // The progress callback may run off the command thread, so messages are queued and
            // only this thread writes them, through FlushDiagnosticProgress.
            var progress = new ConcurrentQueue<string>();
            var diagnosticTask = LocalHostDiagnosticService.RunAsync(CancellationToken.None, progress: progress.Enqueue);
            // Waiting in 250 ms slices keeps the command synchronous while flushing progress up to
            // about four times a second; a run of about one second gets around four flushes.
            while (!diagnosticTask.IsCompleted)
            {
                diagnosticTask.Wait(TimeSpan.FromMilliseconds(250));
                FlushDiagnosticProgress(editor, progress);
            }

            // Drains messages enqueued between the last poll and completion.
            FlushDiagnosticProgress(editor, progress);
            // GetResult rethrows the task's own exception rather than an AggregateException, so
            // the catch below reports the real type and message.
            var result = diagnosticTask.GetAwaiter().GetResult();
            WriteDiagnosticResult(editor, result);
        }
        catch (Exception exception)
        {
            Log.Error(exception, "TW_DIAG_LOCALHOST command boundary failed");
            WriteCommandLine(editor, $"诊断命令异常：{exception.GetType().Name} - {exception.Message}");
            WriteCommandLine(editor, "请把上面的日志文件交给开发者定位。");
        }
    }

    private static void WriteDiagnosticResult(Editor? editor, LocalHostDiagnosticResult result)
    {
        // The fixture line's wording depends on whether a fixture was requested, and the success
        // flag selects between the duration and the error code.
        WriteCommandLine(editor, result.HandshakeSucceeded
            ? $"握手：成功，Host {result.HostBuild}，实例 {result.HostInstanceId}。"
            : "握手：失败。");
        WriteCommandLine(editor, result.StatusProbeSucceeded
            ? $"状态探测：成功（{result.StatusProbe}）。"
            : "状态探测：失败。");
        if (result.TranslationFixtureRequested)
        {
            WriteCommandLine(editor, result.TranslationFixtureSucceeded
                ? $"Fixture 翻译：成功，候选 {result.TranslationCandidateCount} 项，结果 {result.TranslationOutcome}。"
                : $"Fixture 翻译：失败，结果 {result.TranslationOutcome}。");
        }
        else
        {
            WriteCommandLine(editor, "Fixture 翻译：未启用（正常产品诊断不执行 fixture）。");
        }
        if (result.Success)
        {
            WriteCommandLine(editor, $"诊断完成：成功，耗时 {result.DurationMilliseconds} ms。");
        }
        else
        {
            // A blank error message adds no trailing " - " separator.
            var message = string.IsNullOrWhiteSpace(result.ErrorMessage) ? string.Empty : $" - {result.ErrorMessage}";
            WriteCommandLine(editor, $"诊断失败：{result.ErrorCode} ({result.ErrorType}){message}");
        }

        WriteCommandLine(editor, $"结构化结果：{result.ResultPath}");
        // Falls back to the plugin's own log file when the result carries no log path.
        WriteCommandLine(editor, $"详细日志：{(string.IsNullOrWhiteSpace(result.LogPath) ? PluginLogging.LogFilePath : result.LogPath)}");
    }

    /// <summary>
    /// Write failures are logged at debug level and swallowed, so a failing write cannot abort the
    /// diagnostic or its reporting.
    /// </summary>
    private static void WriteCommandLine(Editor? editor, string message)
    {
        if (editor is null)
        {
            return;
        }

        try
        {
            editor.WriteMessage($"\n[TW_DIAG_LOCALHOST] {message}");
        }
        catch (Exception exception)
        {
            Log.Debug(exception, "Could not write LocalHost diagnostic message to AutoCAD editor");
        }
    }

    private static void FlushDiagnosticProgress(Editor? editor, ConcurrentQueue<string> progress)
    {
        // Dequeues until the queue is empty; messages enqueued while this loop runs are written in
        // the same call.
        while (progress.TryDequeue(out var message))
        {
            WriteCommandLine(editor, message);
        }
    }
}
