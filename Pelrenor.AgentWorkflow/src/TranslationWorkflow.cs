/*
 * Runs a translation through prepare, draft, and then a validate-and-repair loop. The loop ends
 * only when validation returns a result or a stage throws. TranslationWorkflow passes the state
 * returned by each stage into the next one through TranslationQualityWorkflowSteps, and each
 * repair pass produces the state for the next validation. The two deterministic classes implement
 * the translator and repairer contracts with fixed outputs for a couple of exact source strings,
 * and every other input passes through unchanged.
 */
using Microsoft.Extensions.AI;
using Serilog;
using System.Collections.Concurrent;
using Pelrenor.Core.Knowledge;
using Pelrenor.Core.Translation;

namespace Pelrenor.AgentWorkflow;

/// <summary>
/// Every method ignores the languages, domain, glossary and cancellation token and completes
/// synchronously through Task.FromResult.
/// </summary>
internal sealed class DeterministicDraftTranslator : IGlossaryAwareTranslator
{
    public string SourceLabel => "agent_workflow_draft";
    public int BatchSize => 20;

    public Task<string> TranslateTextAsync(
        string sourceText,
        string targetLanguage,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(Translate(sourceText));
    }

    public Task<IReadOnlyList<string>> TranslateBatchAsync(
        IReadOnlyList<string> sourceTexts,
        string targetLanguage,
        CancellationToken cancellationToken = default)
    {
        // Select keeps input order, so result i always belongs to sourceTexts[i] and the counts
        // match.
        return Task.FromResult<IReadOnlyList<string>>(sourceTexts.Select(Translate).ToArray());
    }

    public Task<IReadOnlyList<string>> TranslateBatchWithGlossaryAsync(
        IReadOnlyList<string> sourceTexts,
        string sourceLanguage,
        string targetLanguage,
        string domain,
        IReadOnlyList<GlossaryEntry> glossaryTerms,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult<IReadOnlyList<string>>(sourceTexts.Select(Translate).ToArray());
    }

    private static string Translate(string sourceText)
    {
        // A string switch compares whole values ordinally, so only exact matches are replaced.
        // Text with extra whitespace or surrounding words comes back unchanged.
        return sourceText switch
        {
            "消防泵房" => "Pump Room",
            "总平面图" => "Site Plan",
            _ => sourceText
        };
    }
}

public sealed record TranslationRepairRequest(
    string SourceLanguage,
    string TargetLanguage,
    string Domain,
    int RepairRound,
    IReadOnlyList<TranslationRepairItem> Items);

/// <summary>
/// The returned dictionary is keyed by unit id and holds the target text each unit should carry
/// after the repair.
/// </summary>
public interface ITranslationRepairer
{
    string SourceLabel { get; }

    Task<IReadOnlyDictionary<string, string>> RepairAsync(
        TranslationRepairRequest request,
        CancellationToken cancellationToken = default);
}

internal sealed class DeterministicRepairer : ITranslationRepairer
{
    public string SourceLabel => "agent_workflow_repair";

    public Task<IReadOnlyDictionary<string, string>> RepairAsync(
        TranslationRepairRequest request,
        CancellationToken cancellationToken = default)
    {
        // ToDictionary throws on a duplicate UnitId. Every item gets an entry that keeps its
        // current target, except the one fixed source string, which always becomes "Fire Pump
        // Room" whatever the draft produced.
        return Task.FromResult<IReadOnlyDictionary<string, string>>(request.Items.ToDictionary(
            item => item.UnitId,
            item => item.SourceText == "消防泵房" ? "Fire Pump Room" : item.CurrentTargetText,
            StringComparer.Ordinal));
    }
}

/// <summary>
/// Runs the steps in order: prepare, draft, then validate and repair until validation decides the
/// outcome. Every stage reports started, its summary snapshot and completed (or failed, before the
/// exception goes on to the caller).
/// </summary>
public sealed class TranslationWorkflow
{
    private readonly TranslationQualityWorkflowSteps _steps;

    public TranslationWorkflow(ITranslator draftTranslator, ITranslationRepairer repairer)
    {
        _steps = new TranslationQualityWorkflowSteps(draftTranslator, repairer);
    }

    public async Task<TranslationWorkflowResult> RunAsync(
        TranslationWorkflowRequest request,
        IProgress<TranslationWorkflowProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var reporter = new TranslationWorkflowProgressReporter(progress);
        // Prepare is synchronous, so Task.FromResult wraps it only to send it through the same
        // progress and failure reporting as the async stages.
        var state = await RunStageAsync(reporter, "prepare", 0, () => Task.FromResult(_steps.Prepare(request))).ConfigureAwait(false);
        state = await RunStageAsync(reporter, "draft", 0, () => _steps.DraftAsync(state, cancellationToken)).ConfigureAwait(false);
        while (true)
        {
            // Cancellation is checked once per pass, before each validation.
            cancellationToken.ThrowIfCancellationRequested();
            // The validate lambda reads this per-pass copy rather than state, which the repair
            // stage reassigns.
            var current = state;
            var decision = await RunStageAsync(reporter, "validate", current.RepairRound, () => Task.FromResult(_steps.Validate(current))).ConfigureAwait(false);
            // A non-null Result ends the workflow. Otherwise the decision is expected to carry a
            // RepairRequest, which the null-forgiving operator assumes below.
            if (decision.Result is not null)
            {
                Log.Information(
                    "Agent workflow finished. Outcome={Outcome} DraftPasses={DraftPasses} RepairPasses={RepairPasses} Issues={Issues}",
                    decision.Result.Outcome,
                    decision.Result.DraftPasses,
                    decision.Result.RepairPasses,
                    decision.Result.Issues.Count);
                return decision.Result;
            }

            var workItem = new TranslationWorkflowRepairWorkItem(decision.State, decision.RepairRequest!);
            // The repair round comes from the request built by validation, and the repaired state
            // is what the next validate pass checks.
            state = await RunStageAsync(reporter, "repair", workItem.Request.RepairRound, () => _steps.RepairAsync(workItem, cancellationToken)).ConfigureAwait(false);
        }
    }

    private static async Task<T> RunStageAsync<T>(
        TranslationWorkflowProgressReporter reporter,
        string stage,
        int repairRound,
        Func<Task<TranslationWorkflowStep<T>>> run)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // The "started" event uses the caller's round, but "completed" takes round, issue count
        // and message from the returned snapshot instead.
        reporter.Report(stage, "started", TimeSpan.Zero, repairRound, 0, string.Empty);
        TranslationWorkflowStep<T> step;
        try
        {
            step = await run().ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            reporter.Report(stage, "failed", stopwatch.Elapsed, repairRound, 0, exception.Message);
            throw;
        }

        // The snapshot is reported before "completed", so listeners see a stage's details before
        // its end event.
        reporter.ReportSnapshot(step.Snapshot, stopwatch.Elapsed);
        reporter.Report(stage, "completed", stopwatch.Elapsed, step.Snapshot.RepairRound, step.Snapshot.IssueCount, step.Snapshot.Message);
        return step.Value;
    }
}
