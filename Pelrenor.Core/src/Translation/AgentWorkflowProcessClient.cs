using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pelrenor.Contracts.Pipe;
using Pelrenor.Core.Knowledge;
using Pelrenor.Core.Sessions;

namespace Pelrenor.Core.Translation;

/// <summary>
/// Runs the translation workflow in the agent workflow program (Pelrenor.AgentWorkflow), kept
/// alive between requests. Each request is one TranslationWorkflowProcessInput line (PipeJson,
/// snake_case) on the program's stdin; the program answers with event lines on stdout carrying the
/// same request_id: "run_started", "progress" ..., then one of "result" (with the session),
/// "failed" (with a message) or "canceled". One request runs at a time. A worker whose pipes break,
/// which writes something unexpected, or whose request is canceled is retired (killed) and the next
/// request starts a new one.
/// </summary>
public sealed class AgentWorkflowProcessClient : ITranslationWorkflowAgentClient, IDisposable
{
    public const string ProgramName = "Pelrenor.AgentWorkflow";

    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<AgentWorkflowProcessClient>();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Process? _worker;
    private bool _disposed;

    public AgentWorkflowProcessClient(string executablePath)
    {
        ExecutablePath = string.IsNullOrWhiteSpace(executablePath)
            ? throw new ArgumentException("工作流程序路径不能为空。", nameof(executablePath))
            : executablePath;
    }

    public string ExecutablePath { get; }

    /// <summary>
    /// The program beside the caller: its native launcher (Pelrenor.AgentWorkflow.exe, or the
    /// extension-less launcher off Windows), else its .dll (started through dotnet). When neither
    /// exists the launcher path is returned, so starting it names the missing file.
    /// </summary>
    public static string ResolveDefaultExecutablePath(string baseDirectory)
    {
        var launcher = Path.Combine(baseDirectory, ProgramName + (OperatingSystem.IsWindows() ? ".exe" : string.Empty));
        var assembly = Path.Combine(baseDirectory, ProgramName + ".dll");
        return File.Exists(launcher) || !File.Exists(assembly) ? launcher : assembly;
    }

    public async Task<TranslationSession> TranslateAsync(
        TranslationSession session,
        TranslationKnowledgeBase knowledgeBase,
        TranslationOptions options,
        IProgress<TranslationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(knowledgeBase);
        ArgumentNullException.ThrowIfNull(options);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var worker = EnsureWorker();
            var requestId = Guid.NewGuid().ToString("N");
            var input = new TranslationWorkflowProcessInput(
                session,
                TranslationWorkflowKnowledgePayload.FromKnowledgeBase(knowledgeBase),
                options.SourceLanguage,
                options.TargetLanguage,
                options.Domain ?? string.Empty)
            {
                ProtocolVersion = TranslationWorkflowLocalProtocol.CurrentVersion,
                RequestId = requestId
            };

            try
            {
                await worker.StandardInput.WriteLineAsync(JsonSerializer.Serialize(input, PipeJson.Options).AsMemory(), cancellationToken).ConfigureAwait(false);
                await worker.StandardInput.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException)
            {
                Retire(AgentWorkflowWorkerRetirementReason.StdinWriteFailure);
                throw new IOException("无法向工作流进程发送请求。", exception);
            }
            catch (OperationCanceledException)
            {
                Retire(AgentWorkflowWorkerRetirementReason.HostCancellation);
                throw;
            }

            return await ReadResultAsync(worker, requestId, session.Units.Count, progress, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Retire(AgentWorkflowWorkerRetirementReason.ClientDisposed);
    }

    private async Task<TranslationSession> ReadResultAsync(
        Process worker,
        string requestId,
        int totalUnits,
        IProgress<TranslationProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Units that have a target in any stage summary so far count as translated.
        var translated = new HashSet<string>(StringComparer.Ordinal);
        while (true)
        {
            string? line;
            try
            {
                line = await worker.StandardOutput.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                Retire(AgentWorkflowWorkerRetirementReason.HostCancellation);
                throw;
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException)
            {
                Retire(AgentWorkflowWorkerRetirementReason.StdoutReadFailure);
                throw new IOException("无法读取工作流进程的输出。", exception);
            }

            if (line is null)
            {
                Retire(worker.HasExited ? AgentWorkflowWorkerRetirementReason.ProcessExit : AgentWorkflowWorkerRetirementReason.StdoutClosed);
                throw new IOException("工作流进程在返回结果前退出。");
            }

            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            JsonObject message;
            try
            {
                message = JsonNode.Parse(line) as JsonObject ?? throw new JsonException("event is not an object");
            }
            catch (JsonException exception)
            {
                Retire(AgentWorkflowWorkerRetirementReason.ProtocolDamage);
                throw new InvalidDataException("工作流进程输出了无法识别的内容。", exception);
            }

            if (!string.Equals((string?)message["request_id"], requestId, StringComparison.Ordinal))
            {
                Retire(AgentWorkflowWorkerRetirementReason.UnsolicitedOutput);
                throw new InvalidDataException("工作流进程输出了不属于当前请求的事件。");
            }

            switch ((string?)message["kind"])
            {
                case "progress":
                    foreach (var unit in message["units"] as JsonArray ?? [])
                    {
                        if (!string.IsNullOrWhiteSpace((string?)unit?["target_text"]))
                        {
                            translated.Add((string?)unit?["unit_id"] ?? string.Empty);
                        }
                    }

                    progress?.Report(new TranslationProgress(totalUnits, translated.Count, "translating"));
                    break;
                case "result":
                    var session = message["session"].Deserialize<TranslationSession>(PipeJson.Options)
                                  ?? throw new InvalidDataException("工作流结果缺少 session。");
                    progress?.Report(new TranslationProgress(
                        totalUnits,
                        session.Units.Count(unit => !string.IsNullOrWhiteSpace(unit.TargetText)),
                        "completed"));
                    return session;
                case "failed":
                    throw new InvalidOperationException((string?)message["message"] ?? "工作流失败。");
                case "canceled":
                    Retire(AgentWorkflowWorkerRetirementReason.WorkerCanceledRequest);
                    throw new OperationCanceledException((string?)message["message"] ?? "工作流已取消。");
            }
        }
    }

    private Process EnsureWorker()
    {
        if (_worker is { HasExited: false } running)
        {
            return running;
        }

        if (_worker is not null)
        {
            Retire(AgentWorkflowWorkerRetirementReason.ProcessExit);
        }

        var worker = StartProgram(ExecutablePath);
        // The program logs to stderr; reading it keeps the pipe from filling up.
        worker.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not null)
            {
                Log.Debug("Agent workflow: {Line}", e.Data);
            }
        };
        worker.BeginErrorReadLine();
        Log.Information("Agent workflow worker started. Pid={Pid} Path={Path}", worker.Id, ExecutablePath);
        _worker = worker;
        return worker;
    }

    /// <summary>
    /// Starts the workflow program with redirected UTF-8 stdin, stdout and stderr in its own folder;
    /// a .dll runs through dotnet.
    /// </summary>
    public static Process StartProgram(string executablePath)
    {
        var viaDotnet = executablePath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
        if (!File.Exists(executablePath))
        {
            throw new FileNotFoundException("找不到工作流程序：" + executablePath, executablePath);
        }

        var startInfo = new ProcessStartInfo(viaDotnet ? "dotnet" : executablePath)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(executablePath)) ?? string.Empty
        };
        if (viaDotnet)
        {
            startInfo.ArgumentList.Add(executablePath);
        }

        return Process.Start(startInfo) ?? throw new IOException("无法启动工作流程序：" + executablePath);
    }

    private void Retire(string reason)
    {
        var worker = Interlocked.Exchange(ref _worker, null);
        if (worker is null)
        {
            return;
        }

        Log.Information("Agent workflow worker retired. Reason={Reason}", reason);
        try
        {
            if (!worker.HasExited)
            {
                worker.Kill(entireProcessTree: true);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
        }

        worker.Dispose();
    }
}

/// <summary>
/// One client per program path for the whole host process, so a worker outlives the screens that
/// use it.
/// </summary>
public static class AgentWorkflowProcessClientPool
{
    private static readonly ConcurrentDictionary<string, AgentWorkflowProcessClient> Clients =
        new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    public static AgentWorkflowProcessClient Get(string executablePath)
        => Clients.GetOrAdd(Path.GetFullPath(executablePath), static path => new AgentWorkflowProcessClient(path));
}
