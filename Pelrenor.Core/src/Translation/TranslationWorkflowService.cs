/*
 * Hands a translation session request to an injected agent client and wraps that single call with
 * argument checks and structured timing logs. TranslateAsync rejects null inputs, starts a
 * stopwatch, logs the dispatch, then awaits the client and returns its session. Cancellation is
 * logged at information level and other failures at warning level. Both are rethrown unchanged.
 * The only instance state is the client.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrenor.Core.Knowledge;
using Pelrenor.Core.Sessions;

namespace Pelrenor.Core.Translation;

/// <summary>
/// 翻译编排服务。
/// </summary>
public sealed class TranslationWorkflowService
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<TranslationWorkflowService>();
    private readonly ITranslationWorkflowAgentClient _agentClient;

    /// <summary>
    /// 初始化翻译编排服务。
    /// </summary>
    public TranslationWorkflowService(ITranslationWorkflowAgentClient agentClient)
    {
        // Rejecting null at construction lets TranslateAsync call _agentClient without its own
        // null check.
        _agentClient = agentClient ?? throw new ArgumentNullException(nameof(agentClient));
    }

    /// <summary>
    /// 将 legacy Session 工作流请求交给外部 agent runner。
    /// </summary>
    public async Task<TranslationSession> TranslateAsync(
        TranslationSession session,
        TranslationKnowledgeBase knowledgeBase,
        TranslationOptions options,
        IProgress<TranslationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (session is null) throw new ArgumentNullException(nameof(session));
        if (knowledgeBase is null) throw new ArgumentNullException(nameof(knowledgeBase));
        if (options is null) throw new ArgumentNullException(nameof(options));

        var totalStopwatch = Stopwatch.StartNew();
        Log.Information(
            "Legacy Session workflow dispatch started. UnitCount={UnitCount} SourceLanguage={SourceLanguage} TargetLanguage={TargetLanguage} Domain={Domain}",
            session.Units.Count,
            options.SourceLanguage,
            options.TargetLanguage,
            options.Domain ?? string.Empty);

        try
        {
            // ConfigureAwait(false) means the logging after this await may run on a thread-pool
            // thread instead of the caller's context.
            var result = await _agentClient.TranslateAsync(
                session,
                knowledgeBase,
                options,
                progress,
                cancellationToken).ConfigureAwait(false);

            // TranslatedUnitCount counts result units whose TargetText is not null, empty or
            // whitespace, so 10 units with 7 filled texts logs 7.
            Log.Information(
                "Legacy Session workflow dispatch completed. ElapsedMs={ElapsedMs} UnitCount={UnitCount} TranslatedUnitCount={TranslatedUnitCount}",
                totalStopwatch.ElapsedMilliseconds,
                result.Units.Count,
                result.Units.Count(unit => !string.IsNullOrWhiteSpace(unit.TargetText)));
            return result;
        }
        catch (OperationCanceledException)
        {
            // This catch comes before the general one, so cancellation is logged as information
            // rather than a warning; it reports the input session's unit count because no result
            // exists.
            Log.Information(
                "Legacy Session workflow dispatch canceled. ElapsedMs={ElapsedMs} UnitCount={UnitCount}",
                totalStopwatch.ElapsedMilliseconds,
                session.Units.Count);
            // A bare throw keeps the original stack trace, so callers still see the cancellation
            // exception itself.
            throw;
        }
        catch (Exception exception)
        {
            Log.Warning(
                exception,
                "Legacy Session workflow dispatch failed. ElapsedMs={ElapsedMs} UnitCount={UnitCount}",
                totalStopwatch.ElapsedMilliseconds,
                session.Units.Count);
            throw;
        }
    }
}
