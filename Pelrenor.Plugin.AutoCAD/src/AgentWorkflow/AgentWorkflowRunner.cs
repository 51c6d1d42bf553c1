using System.Diagnostics;
using System.Text.Json;
using Pelrenor.Contracts.Pipe;
using Pelrenor.Core.Translation;

namespace Pelrenor.Plugin.AutoCAD.AgentWorkflow;

public enum AgentWorkflowMode
{
    /// <summary>
    /// The workflow program reads the input from stdin and runs it with the configured model.
    /// </summary>
    Live
}

/// <summary>
/// One event line of the workflow program (PipeJson, snake_case). Members the line leaves out keep
/// their defaults.
/// </summary>
public sealed record AgentWorkflowEvent
{
    public string Kind { get; init; } = string.Empty;
    public string? Message { get; init; }
    public string? Status { get; init; }
    public string? Stage { get; init; }
    public string? StageName { get; init; }
    public int RepairRound { get; init; }
    public long ElapsedMilliseconds { get; init; }
    public int IssueCount { get; init; }
    public AgentWorkflowUnitResult[]? Units { get; init; }
    public string? Outcome { get; init; }
}

public sealed record AgentWorkflowUnitResult(
    string UnitId,
    string? TargetText,
    string? TranslationSource,
    AgentWorkflowQaFinding[]? QaFindings);

public sealed record AgentWorkflowQaFinding(string Code, string Severity, string Message);

/// <summary>
/// Runs the agent workflow program (Pelrenor.AgentWorkflow) once per request: the input JSON goes to its stdin as one
/// line, stdin is closed, and every stdout event line is handed to the caller until the program
/// ends. Its stderr and any stdout line that is not an event go to the log callback. Cancel kills
/// the program.
/// </summary>
public sealed class AgentWorkflowRunner : IDisposable
{
    private readonly object _sync = new();
    private Process? _process;

    /// <param name="executablePath">The program; null uses the one beside the plug-in.</param>
    public AgentWorkflowRunner(string? executablePath)
    {
        ExecutablePath = string.IsNullOrWhiteSpace(executablePath)
            ? AgentWorkflowProcessClient.ResolveDefaultExecutablePath(
                Path.GetDirectoryName(typeof(AgentWorkflowRunner).Assembly.Location) ?? AppContext.BaseDirectory)
            : executablePath;
    }

    public string ExecutablePath { get; }

    public async Task<int> RunAsync(
        AgentWorkflowMode mode,
        Action<AgentWorkflowEvent> onEvent,
        Action<string> log,
        string inputJson,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var process = AgentWorkflowProcessClient.StartProgram(ExecutablePath);
        lock (_sync)
        {
            _process = process;
        }

        try
        {
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data is not null)
                {
                    log(e.Data);
                }
            };
            process.BeginErrorReadLine();
            using var registration = cancellationToken.Register(Cancel);

            try
            {
                await process.StandardInput.WriteLineAsync(inputJson.ReplaceLineEndings(" ")).ConfigureAwait(false);
                process.StandardInput.Close();
            }
            catch (IOException) when (cancellationToken.IsCancellationRequested)
            {
            }

            while (await process.StandardOutput.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                AgentWorkflowEvent? workflowEvent = null;
                try
                {
                    workflowEvent = JsonSerializer.Deserialize<AgentWorkflowEvent>(line, PipeJson.Options);
                }
                catch (JsonException)
                {
                }

                if (workflowEvent is null || string.IsNullOrEmpty(workflowEvent.Kind))
                {
                    log(line);
                    continue;
                }

                onEvent(workflowEvent);
            }

            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            return process.ExitCode;
        }
        finally
        {
            lock (_sync)
            {
                _process = null;
            }
        }
    }

    public void Cancel()
    {
        Process? process;
        lock (_sync)
        {
            process = _process;
        }

        try
        {
            if (process is { HasExited: false })
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
        }
    }

    public void Dispose() => Cancel();
}
