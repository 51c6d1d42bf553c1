using System.Text.Json;
using Pelrenor.Contracts.Pipe;
using Pelrenor.Core.Infrastructure;
using Pelrenor.Core.Sessions;
using Pelrenor.Core.Translation;
using Serilog;
using Serilog.Events;

namespace Pelrenor.AgentWorkflow;

/// <summary>
/// The agent workflow program. Live (no arguments): each stdin line is one TranslationWorkflowInput
/// (snake_case, as TranslationWorkflowProcessInput goes through PipeJson); the workflow runs with
/// the chat model the settings name (pelrenor.p1.json from TW_CONFIG, else Documents/Pelrenor), and
/// stdout gets one event line per step: run_started, progress (stage, status started / summary /
/// completed / failed), then result (outcome, units, session, issues), failed (message) or
/// canceled. The program ends when stdin closes; the exit code is 0 when every request gave a
/// result. --demo runs WorkflowScenario with the deterministic draft translator and repairer.
/// Logs go to stderr and the log file.
/// </summary>
internal static class Program
{
    private static readonly object OutputLock = new();

    public static async Task<int> Main(string[] args)
    {
        Console.InputEncoding = System.Text.Encoding.UTF8;
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        LoggingConfig.Initialize("Pelrenor.AgentWorkflow", LogEventLevel.Information, writeToConsole: true);
        using var shutdown = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            shutdown.Cancel();
        };
        using var termination = System.Runtime.InteropServices.PosixSignalRegistration.Create(
            System.Runtime.InteropServices.PosixSignal.SIGTERM,
            context =>
            {
                context.Cancel = true;
                shutdown.Cancel();
            });

        try
        {
            if (args is ["--demo"])
            {
                var workflow = new TranslationWorkflow(new DeterministicDraftTranslator(), new DeterministicRepairer());
                return await RunRequestAsync("demo", WorkflowScenario.CreateRequest(), workflow, "demo", shutdown.Token) ? 0 : 1;
            }

            if (args.Length > 0)
            {
                Console.Error.WriteLine("usage: Pelrenor.AgentWorkflow [--demo]   (live mode reads one input JSON per stdin line)");
                return 2;
            }

            var allSucceeded = true;
            // The blocking read is left behind on cancellation, so a signal ends an idle program too.
            while (await Task.Run(Console.In.ReadLine).WaitAsync(shutdown.Token) is { } line)
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    allSucceeded &= await RunLineAsync(line, shutdown.Token);
                }
            }

            return allSucceeded ? 0 : 1;
        }
        catch (OperationCanceledException)
        {
            return 1;
        }
        finally
        {
            await Log.CloseAndFlushAsync();
        }
    }

    private static async Task<bool> RunLineAsync(string line, CancellationToken cancellationToken)
    {
        var requestId = string.Empty;
        try
        {
            var input = JsonSerializer.Deserialize<TranslationWorkflowInput>(line, PipeJson.Options)
                        ?? throw new InvalidDataException("工作流输入为空。");
            requestId = input.RequestId ?? string.Empty;
            var session = input.Session ?? throw new InvalidDataException("工作流输入缺少 session。");
            var request = new TranslationWorkflowRequest(
                session,
                input.LoadKnowledgeBase(),
                new TranslationOptions(input.SourceLanguage, input.TargetLanguage) { Domain = input.Domain })
            {
                MaxRepairRounds = input.MaxRepairRounds
            };
            // Settings are read for every request, so a changed model or key applies to the next run.
            var configPath = Environment.GetEnvironmentVariable("TW_CONFIG")
                             ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Pelrenor", "pelrenor.p1.json");
            var config = TranslatorConfig.LoadFromP1Config(configPath);
            var (chatClient, model) = WorkflowChatClientFactory.Create(config);
            using (chatClient)
            {
                // The draft goes through Core's configured translator; the repair step asks the same model.
                var workflow = new TranslationWorkflow(TranslatorFactory.CreateFallback(config), new ChatRepairer(chatClient));
                return await RunRequestAsync(requestId, request, workflow, model, cancellationToken);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Log.Error(exception, "Agent workflow input rejected. RequestId={RequestId}", requestId);
            Write(new TranslationWorkflowEvent("failed", requestId) { Message = exception.Message });
            return false;
        }
    }

    private static async Task<bool> RunRequestAsync(
        string requestId,
        TranslationWorkflowRequest request,
        TranslationWorkflow workflow,
        string model,
        CancellationToken cancellationToken)
    {
        Write(new TranslationWorkflowEvent("run_started", requestId)
        {
            Message = $"已开始翻译 {request.Session.Units.Count} 条（{request.Options.SourceLanguage} → {request.Options.TargetLanguage}，模型 {model}）。"
        });
        try
        {
            var progress = new EventProgress(requestId);
            var result = await workflow.RunAsync(request, progress, cancellationToken);
            var openIssues = result.Issues.Count(TranslationWorkflowSessionOps.IsSerious);
            Write(new TranslationWorkflowEvent("result", requestId)
            {
                Outcome = result.Outcome.ToString(),
                Message = $"工作流结束：{result.Outcome}；初稿 {result.DraftPasses} 次，定向修正 {result.RepairPasses} 次，未解决的严重问题 {openIssues} 项。",
                Units = TranslationQualityWorkflowSteps.BuildUnitSnapshots(result.Session, result.Session.Units.Select(static unit => unit.UnitId)),
                Session = result.Session,
                Issues = result.Issues,
                DraftPasses = result.DraftPasses,
                RepairPasses = result.RepairPasses,
                ProtectedManualUnits = result.ProtectedManualUnits
            });
            return true;
        }
        catch (OperationCanceledException)
        {
            Write(new TranslationWorkflowEvent("canceled", requestId) { Message = "工作流已取消。" });
            throw;
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Agent workflow failed. RequestId={RequestId}", requestId);
            Write(new TranslationWorkflowEvent("failed", requestId) { Message = exception.Message });
            return false;
        }
    }

    private static void Write(TranslationWorkflowEvent workflowEvent)
    {
        var line = JsonSerializer.Serialize(workflowEvent, PipeJson.Options);
        lock (OutputLock)
        {
            Console.Out.WriteLine(line);
            Console.Out.Flush();
        }
    }

    /// <summary>
    /// Writes each progress report as it is made, in order (Progress&lt;T&gt; would post it to the
    /// thread pool).
    /// </summary>
    private sealed class EventProgress(string requestId) : IProgress<TranslationWorkflowProgress>
    {
        public void Report(TranslationWorkflowProgress value)
            => Write(new TranslationWorkflowEvent("progress", requestId)
            {
                Stage = value.Stage,
                StageName = value.StageName,
                Status = value.Status,
                RepairRound = value.RepairRound,
                ElapsedMilliseconds = (long)value.Elapsed.TotalMilliseconds,
                IssueCount = value.IssueCount,
                Message = value.Message,
                Units = value.Units
            });
    }
}

/// <summary>
/// One stdout line of the program; unset members are left out of the JSON.
/// </summary>
internal sealed record TranslationWorkflowEvent(string Kind, string RequestId)
{
    public int ProtocolVersion { get; init; } = TranslationWorkflowLocalProtocol.CurrentVersion;
    public string? Stage { get; init; }
    public string? StageName { get; init; }
    public string? Status { get; init; }
    public int? RepairRound { get; init; }
    public long? ElapsedMilliseconds { get; init; }
    public int? IssueCount { get; init; }
    public string? Message { get; init; }
    public IReadOnlyList<TranslationStageUnitSnapshot>? Units { get; init; }
    public string? Outcome { get; init; }
    public TranslationSession? Session { get; init; }
    public IReadOnlyList<TranslationWorkflowIssue>? Issues { get; init; }
    public int? DraftPasses { get; init; }
    public int? RepairPasses { get; init; }
    public int? ProtectedManualUnits { get; init; }
}
