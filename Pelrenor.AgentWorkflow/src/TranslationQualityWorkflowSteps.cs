/*
 * Runs a translation quality loop as separate stages. Prepare checks the request and fixes the
 * unit scope, plus the set of scoped manual translations with non-blank text that must be
 * protected. DraftAsync sends only the unprotected scoped units through a glossary-aware
 * translator and merges them back. Validate clears and reruns deterministic QA on the scope, then
 * either hands back a repair request or builds a final result. RepairAsync writes the repairer's
 * texts into the requested units. Each stage returns a new immutable state with a stage snapshot,
 * and the state that RepairAsync returns is what the next Validate call expects.
 */
using Pelrenor.Core.Knowledge;
using Pelrenor.Core.Qa;
using Pelrenor.Core.Sessions;
using Pelrenor.Core.Translation;

namespace Pelrenor.AgentWorkflow;

internal sealed class TranslationQualityWorkflowSteps
{
    /// <summary>
    /// Not called directly: each DraftAsync call wraps it in a new GlossaryTranslator.
    /// </summary>
    private readonly ITranslator _draftTranslator;
    /// <summary>
    /// Its SourceLabel is written as the TranslationSource of every repaired unit.
    /// </summary>
    private readonly ITranslationRepairer _repairer;

    public TranslationQualityWorkflowSteps(
        ITranslator draftTranslator,
        ITranslationRepairer repairer)
    {
        _draftTranslator = draftTranslator
            ?? throw new ArgumentNullException(nameof(draftTranslator));
        _repairer = repairer
            ?? throw new ArgumentNullException(nameof(repairer));
    }

    public TranslationWorkflowStep<TranslationWorkflowState> Prepare(
        TranslationWorkflowRequest request)
    {
        // The allowed range is 0 to 5 inclusive. With 0, Validate never asks for a repair, so any
        // repairable serious issue ends as RepairLimitReached.
        if (request.MaxRepairRounds < 0 || request.MaxRepairRounds > 5)
            throw new ArgumentOutOfRangeException(
                nameof(request.MaxRepairRounds),
                "Agent 工作流将定向修正次数限制为 0 到 5 次。");

        var knownIds = request.Session.Units
            .Select(unit => unit.UnitId)
            .ToHashSet(StringComparer.Ordinal);
        // A null UnitIds means the whole session. An explicit list is deduplicated with ordinal
        // comparison, so ["a","a"] scopes one unit.
        var scopeIds = request.UnitIds is null
            ? knownIds
            : request.UnitIds.ToHashSet(StringComparer.Ordinal);

        // Reachable only through an empty explicit list or a session with no units.
        if (scopeIds.Count == 0)
            throw new ArgumentException("翻译范围不能为空。", nameof(request.UnitIds));

        // Every unknown ID is collected so the message names all of them, not just the first.
        var unknownIds = scopeIds.Where(unitId => !knownIds.Contains(unitId)).ToArray();
        if (unknownIds.Length > 0)
            throw new ArgumentException(
                "翻译范围包含不存在的单元：" + string.Join(", ", unknownIds),
                nameof(request.UnitIds));

        // A scoped unit is protected only if its source is "manual" in any letter case and its
        // target has non-whitespace text. A manual unit with a blank target is still drafted.
        var protectedManualIds = request.Session.Units
            .Where(unit => scopeIds.Contains(unit.UnitId)
                           && string.Equals(
                               unit.TranslationSource,
                               "manual",
                               StringComparison.OrdinalIgnoreCase)
                           && !string.IsNullOrWhiteSpace(unit.TargetText))
            .Select(unit => unit.UnitId)
            .ToHashSet(StringComparer.Ordinal);

        // All counters start at zero. RepairRound holds the number of the last applied repair
        // round.
        var state = new TranslationWorkflowState(
            request,
            request.Session,
            scopeIds,
            protectedManualIds,
            DraftPasses: 0,
            RepairRound: 0,
            RepairPasses: 0,
            Issues: Array.Empty<TranslationWorkflowIssue>());

        return new TranslationWorkflowStep<TranslationWorkflowState>(
            state,
            new TranslationStageSnapshot(
                "prepare",
                RepairRound: 0,
                IssueCount: 0,
                Message: $"范围 {scopeIds.Count} 项，保护人工译文 {protectedManualIds.Count} 项"));
    }

    public async Task<TranslationWorkflowStep<TranslationWorkflowState>> DraftAsync(
        TranslationWorkflowState state,
        CancellationToken cancellationToken)
    {
        // Protected units never reach the model, but they stay in ScopeIds and are still
        // validated.
        var draftIds = state.ScopeIds
            .Where(unitId => !state.ProtectedManualIds.Contains(unitId))
            .ToHashSet(StringComparer.Ordinal);
        var session = state.Session;
        var draftPasses = state.DraftPasses;

        // When every scoped unit is protected, the translator is skipped and DraftPasses is not
        // incremented.
        if (draftIds.Count > 0)
        {
            // Only the slice is translated. Merge writes the drafted units back into the full
            // session.
            var pendingSession = TranslationWorkflowSessionOps.Slice(state.Session, draftIds);
            var translator = new GlossaryTranslator(_draftTranslator);
            var draftSession = await translator.TranslateAsync(
                pendingSession,
                state.Request.KnowledgeBase,
                state.Request.Options,
                progress: null,
                cancellationToken);
            session = TranslationWorkflowSessionOps.Merge(state.Session, draftSession);
            draftPasses++;
        }

        var updatedState = state with
        {
            Session = session,
            DraftPasses = draftPasses
        };
        // IssueCount is 0 because drafting runs no quality checks.
        var snapshot = new TranslationStageSnapshot(
            "draft",
            state.RepairRound,
            IssueCount: 0,
            Message: $"生成初稿 {draftIds.Count} 项；人工译文未交给模型",
            Units: BuildUnitSnapshots(session, draftIds));

        return new TranslationWorkflowStep<TranslationWorkflowState>(updatedState, snapshot);
    }

    public TranslationWorkflowStep<TranslationWorkflowValidationDecision> Validate(
        TranslationWorkflowState state)
    {
        // Earlier deterministic findings in scope are cleared first so a fixed problem does not
        // linger. The cleared session is then sliced, checked and merged back.
        var clearedSession = TranslationWorkflowSessionOps.ClearDeterministicQaFindings(
            state.Session,
            state.ScopeIds);
        var scopedSession = TranslationWorkflowSessionOps.Slice(
            clearedSession,
            state.ScopeIds);
        var qaSession = new TranslationQaRunner().Validate(
            scopedSession,
            state.Request.KnowledgeBase,
            state.Request.Options.SourceLanguage,
            state.Request.Options.TargetLanguage);
        var validatedSession = TranslationWorkflowSessionOps.Merge(
            clearedSession,
            qaSession);
        // Issues cover the whole scope, including protected manual units. Only the serious ones
        // drive the decision below.
        var validatedIssues = TranslationWorkflowSessionOps.BuildIssues(
            validatedSession,
            state.ScopeIds,
            state.ProtectedManualIds);
        var seriousIssues = validatedIssues
            .Where(TranslationWorkflowSessionOps.IsSerious)
            .ToArray();
        var repairableIssues = seriousIssues
            .Where(issue => issue.IsRepairable)
            .ToArray();
        // A serious issue whose code starts with "translator." stops any repair, even when other
        // issues are repairable.
        var hasProviderFailure = seriousIssues.Any(issue =>
            issue.Code.StartsWith("translator.", StringComparison.OrdinalIgnoreCase));
        var validatedState = state with
        {
            Session = validatedSession,
            Issues = validatedIssues
        };
        var snapshot = new TranslationStageSnapshot(
            "validate",
            state.RepairRound,
            seriousIssues.Length,
            $"发现严重问题 {seriousIssues.Length} 项，其中可定向修正 {repairableIssues.Length} 项",
            BuildUnitSnapshots(validatedSession, state.ScopeIds));

        // Example with MaxRepairRounds 2: repair may be requested at rounds 0 and 1. At round 2
        // the flow falls through to a final outcome.
        if (!hasProviderFailure
            && repairableIssues.Length > 0
            && state.RepairRound < state.Request.MaxRepairRounds)
        {
            var repairRequest = BuildRepairRequest(validatedState, repairableIssues);
            return new TranslationWorkflowStep<TranslationWorkflowValidationDecision>(
                TranslationWorkflowValidationDecision.ForRepair(validatedState, repairRequest),
                snapshot);
        }

        var outcome = DetermineOutcome(
            seriousIssues,
            repairableIssues,
            state.RepairRound,
            state.Request.MaxRepairRounds);
        // The counters come from the incoming state, so they reflect the passes made before this
        // validation.
        var result = new TranslationWorkflowResult(
            validatedSession,
            outcome,
            validatedIssues,
            state.DraftPasses,
            state.RepairPasses,
            state.ProtectedManualIds.Count);

        return new TranslationWorkflowStep<TranslationWorkflowValidationDecision>(
            TranslationWorkflowValidationDecision.ForResult(validatedState, result),
            snapshot);
    }

    public async Task<TranslationWorkflowStep<TranslationWorkflowState>> RepairAsync(
        TranslationWorkflowRepairWorkItem workItem,
        CancellationToken cancellationToken)
    {
        // The response is checked before any unit changes. A mismatched or blank response throws
        // and leaves the state as it was.
        var repairedTargets = await _repairer.RepairAsync(
            workItem.Request,
            cancellationToken);
        ValidateRepairResponse(workItem.Request, repairedTargets);

        var repairedIds = workItem.Request.Items
            .Select(item => item.UnitId)
            .ToHashSet(StringComparer.Ordinal);
        // Only units named in the request are rebuilt. All other units are returned as the same
        // objects.
        var session = workItem.State.Session with
        {
            Units = workItem.State.Session.Units
                .Select(unit =>
                {
                    if (!repairedIds.Contains(unit.UnitId))
                        return unit;

                    // Confidence is reset to null and the status set to Translated for each
                    // repaired unit.
                    var repairedUnit = unit with
                    {
                        TargetText = repairedTargets[unit.UnitId],
                        Status = TranslationUnitStatus.Translated,
                        TranslationSource = _repairer.SourceLabel,
                        Confidence = null
                    };
                    return TranslationResultSafety.MarkTargetCurrent(repairedUnit);
                })
                .ToArray()
        };
        // The round comes from the request, which BuildRepairRequest set to the previous round +
        // 1.
        var updatedState = workItem.State with
        {
            Session = session,
            RepairRound = workItem.Request.RepairRound,
            RepairPasses = workItem.State.RepairPasses + 1
        };
        // Here IssueCount is the number of units sent for repair, not the number of findings.
        var snapshot = new TranslationStageSnapshot(
            "repair",
            workItem.Request.RepairRound,
            workItem.Request.Items.Count,
            $"只修正质量检查失败的 {workItem.Request.Items.Count} 项",
            BuildUnitSnapshots(session, repairedIds));

        return new TranslationWorkflowStep<TranslationWorkflowState>(updatedState, snapshot);
    }

    private static TranslationRepairRequest BuildRepairRequest(
        TranslationWorkflowState state,
        IReadOnlyList<TranslationWorkflowIssue> repairableIssues)
    {
        // Items follow session order, one per affected unit. A unit with two repairable issues
        // yields one item carrying two findings.
        var issueUnitIds = repairableIssues
            .Select(issue => issue.UnitId)
            .ToHashSet(StringComparer.Ordinal);
        var items = state.Session.Units
            .Where(unit => issueUnitIds.Contains(unit.UnitId))
            .Select(unit =>
            {
                var findings = repairableIssues
                    .Where(issue => string.Equals(
                        issue.UnitId,
                        unit.UnitId,
                        StringComparison.Ordinal))
                    .Select(issue => new QaFinding(
                        issue.Code,
                        issue.Severity,
                        issue.Message))
                    .ToArray();
                // A non-blank NormalizedText is preferred over SourceText, both as the text sent
                // to the repairer and for the glossary lookup.
                var sourceText = string.IsNullOrWhiteSpace(unit.NormalizedText)
                    ? unit.SourceText
                    : unit.NormalizedText;
                var terms = state.Request.KnowledgeBase.Glossary.FindTerms(
                    sourceText,
                    state.Request.Options.SourceLanguage,
                    state.Request.Options.TargetLanguage,
                    state.Request.Options.Domain);
                return new TranslationRepairItem(
                    unit.UnitId,
                    sourceText,
                    unit.TargetText,
                    findings,
                    terms);
            })
            .ToArray();

        return new TranslationRepairRequest(
            state.Request.Options.SourceLanguage,
            state.Request.Options.TargetLanguage,
            state.Request.Options.Domain,
            RepairRound: state.RepairRound + 1,
            Items: items);
    }

    /// <summary>
    /// The checks run in priority order. No serious issues means Passed. A provider failure
    /// outranks everything else. Repairable issues left at the round limit give RepairLimitReached.
    /// Anything else, such as serious issues none of which are repairable, needs manual review.
    /// </summary>
    private static TranslationWorkflowOutcome DetermineOutcome(
        IReadOnlyList<TranslationWorkflowIssue> seriousIssues,
        IReadOnlyList<TranslationWorkflowIssue> repairableIssues,
        int repairRound,
        int maxRepairRounds)
    {
        if (seriousIssues.Count == 0)
            return TranslationWorkflowOutcome.Passed;
        if (seriousIssues.Any(issue => issue.Code.StartsWith(
            "translator.",
            StringComparison.OrdinalIgnoreCase)))
            return TranslationWorkflowOutcome.ProviderFailure;
        if (repairableIssues.Count > 0 && repairRound >= maxRepairRounds)
            return TranslationWorkflowOutcome.RepairLimitReached;

        return TranslationWorkflowOutcome.NeedsManualReview;
    }

    private static void ValidateRepairResponse(
        TranslationRepairRequest request,
        IReadOnlyDictionary<string, string> repairedTargets)
    {
        // IDs are compared ordinally and must match the request exactly. Example: request a,b with
        // response a,c reports missing b and extra c in one exception.
        var expectedIds = request.Items
            .Select(item => item.UnitId)
            .ToHashSet(StringComparer.Ordinal);
        var actualIds = repairedTargets.Keys.ToHashSet(StringComparer.Ordinal);
        var missing = expectedIds.Where(unitId => !actualIds.Contains(unitId)).ToArray();
        var extra = actualIds.Where(unitId => !expectedIds.Contains(unitId)).ToArray();

        if (missing.Length > 0 || extra.Length > 0)
            throw new InvalidOperationException(
                $"模型修正结果的单元编号不完整。缺少：{string.Join(", ", missing)}；多出：{string.Join(", ", extra)}。");

        // Blank or whitespace-only texts are rejected only after the ID sets are known to match.
        var emptyIds = repairedTargets
            .Where(pair => string.IsNullOrWhiteSpace(pair.Value))
            .Select(pair => pair.Key)
            .ToArray();
        if (emptyIds.Length > 0)
            throw new InvalidOperationException(
                "模型修正结果包含空译文：" + string.Join(", ", emptyIds) + "。");
    }

    /// <summary>
    /// Used by the stages to snapshot units. The output follows session order, not the order of
    /// unitIds, and unknown IDs are silently skipped.
    /// </summary>
    internal static IReadOnlyList<TranslationStageUnitSnapshot> BuildUnitSnapshots(
        TranslationSession session,
        IEnumerable<string> unitIds)
    {
        var scope = unitIds.ToHashSet(StringComparer.Ordinal);
        return session.Units
            .Where(unit => scope.Contains(unit.UnitId))
            .Select(unit => new TranslationStageUnitSnapshot(
                unit.UnitId,
                unit.SourceText,
                unit.NormalizedText,
                unit.TargetText,
                unit.TranslationSource,
                unit.TargetSourceFingerprint,
                unit.QaFindings))
            .ToArray();
    }
}
