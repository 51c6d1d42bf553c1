/*
 * Runs every workspace use case handler against the real SQLite store, seeded by the fixture at
 * revision 1. Each successful write moves the revision up by one, so the tests read expected
 * revisions off the steps taken; for example, translate gives 2, a writeback plan 3 and its
 * receipt 4. Refusals are checked by error code, and a refused step must leave the revision and
 * stored state unchanged. The later tests chain handlers. Translation candidates feed layout
 * candidate sets, fabricated probe evidence feeds layout evaluation and writeback planning, and a
 * receipt closes the plan. All of it must still be there when a fresh store reads the file.
 */
using Pelrenor.Application;
using Pelrenor.Domain;

namespace Pelrenor.WorkspaceStore.Tests;

/// <summary>
/// One test per workspace use case, through the real SQLite store; reloads go through a new store
/// instance so the stored event history is replayed.
/// </summary>
public sealed class WorkspaceUseCaseTests : IDisposable
{
    /// <summary>
    /// Every workspace is at revision 1 just after creation, so commands aimed at a fresh workspace
    /// expect R1.
    /// </summary>
    private static readonly WorkspaceRevision R1 = WorkspaceRevision.From(1);
    private readonly WorkspaceFixture _fixture = new();

    public void Dispose() => _fixture.Dispose();

    [Fact]
    public async Task CreateWorkspace_StoresUnitsAndRefusesASecondCreate()
    {
        var store = await _fixture.CreateAsync(1, 2);
        // A new store instance reads the file, so the assertions check stored data rather than
        // memory held by the first store.
        var reloaded = await (await _fixture.OpenAsync()).LoadAsync(_fixture.WorkspaceId, default);
        Assert.Equal(1, reloaded!.Revision.Value);
        Assert.Equal(["u1", "u2"], reloaded.Units.Select(unit => unit.Id.Value));
        // Sources keep their given order, so index 1 is s2.
        Assert.Equal("Text 2", reloaded.CadDocument.Sources[1].NormalizedText);

        // A second create with the same workspace id is refused, even though its content differs.
        var again = await new CreateWorkspaceHandler(store).HandleAsync(
            new CreateWorkspaceCommand(_fixture.WorkspaceId, WorkspaceFixture.Document(WorkspaceFixture.Source(1)),
                [WorkspaceFixture.Unit(WorkspaceFixture.Source(1))]), default);
        Assert.Equal("workspace.already_exists", again.Error?.Code);
    }

    [Fact]
    public async Task AttachCadScope_AppendsUnitsAndRefusesChangedSource()
    {
        var store = await _fixture.CreateAsync(1);
        var handler = new AttachCadScopeHandler(store);
        // s1 is already in the workspace and s3 is new. After the attach there are two units, u1
        // and u3, at revision 2, and u1 is not duplicated.
        var sources = new[] { WorkspaceFixture.Source(1), WorkspaceFixture.Source(3) };
        var attached = await handler.HandleAsync(new AttachCadScopeCommand(
            _fixture.WorkspaceId, R1, WorkspaceFixture.Document(sources), sources.Select(WorkspaceFixture.Unit).ToArray()), default);
        Assert.Equal((2L, 2), (attached.Value!.Revision.Value, attached.Value.UnitCount));
        var reloaded = await (await _fixture.OpenAsync()).LoadAsync(_fixture.WorkspaceId, default);
        Assert.Equal(["u1", "u3"], reloaded!.Units.Select(unit => unit.Id.Value));

        // Same id s1 but new text, so its fingerprint differs from the stored one.
        var changed = WorkspaceFixture.Source(1, "Edited text");
        // The command uses the current revision, so the refusal comes from the changed source and
        // not from a stale revision.
        var refused = await handler.HandleAsync(new AttachCadScopeCommand(
            _fixture.WorkspaceId, attached.Value.Revision, WorkspaceFixture.Document(changed), [WorkspaceFixture.Unit(changed)]), default);
        Assert.Equal("cad.source_changed", refused.Error?.Code);
    }

    [Fact]
    public async Task TranslateScope_CommitsWorkerCandidatesAndCompletesTheLedgerEntry()
    {
        var store = await _fixture.CreateAsync(1, 2);
        // The worker answer commits as one write, moving revision 1 to 2.
        var result = await _fixture.TranslateAsync(store, R1, "op-translate", WorkspaceFixture.U1, WorkspaceFixture.U2);
        Assert.Equal(2, result.Revision.Value);
        Assert.Equal(["EN Text 1", "EN Text 2"], result.Candidates.Select(candidate => candidate.TargetText));
        // The worker received the units in the order the scope listed them.
        Assert.Equal(["u1", "u2"], _fixture.Worker.LastRequest!.Units.Select(unit => unit.UnitId.Value));

        var status = await new GetOperationStatusHandler(store).HandleAsync(
            new GetOperationStatusCommand(OperationId.Parse("op-translate"), _fixture.WorkspaceId), default);
        // The ledger entry ends as Completed and records the revision its commit produced.
        Assert.Equal((OperationExecutionStatus.Completed, 2L), (status.Value!.Status, status.Value.ResultRevision!.Value.Value));
        var reloaded = await (await _fixture.OpenAsync()).LoadAsync(_fixture.WorkspaceId, default);
        // After a reload, the stored candidates come back with the same ids, in unit order.
        Assert.Equal(result.Candidates.Select(c => c.Id), reloaded!.GetCandidates(WorkspaceFixture.U1).Concat(reloaded.GetCandidates(WorkspaceFixture.U2)).Select(c => c.Id));
    }

    [Fact]
    public async Task TranslateScope_WorkerFailureAndCancellationEndTheLedgerEntry()
    {
        var store = await _fixture.CreateAsync(1);
        var handler = new TranslateScopeHandler(store, store, _fixture.Worker);
        // The worker's error code and retryable flag reach the caller unchanged.
        _fixture.Worker.Respond = _ => throw new TranslationWorkerException("worker.timed_out", "late", true);
        var failed = await handler.HandleAsync(new TranslateScopeCommand(
            OperationId.Parse("op-fail"), _fixture.Scope("scope-fail", R1, WorkspaceFixture.U1), "en"), default);
        Assert.Equal(("worker.timed_out", true), (failed.Error!.Code, failed.Error.Retryable));

        using var cancellation = new CancellationTokenSource();
        // Cancelling the token before throwing makes the exception match the token the handler was
        // given. The result is then reported as canceled rather than as an error.
        _fixture.Worker.Respond = _ => { cancellation.Cancel(); throw new OperationCanceledException(cancellation.Token); };
        var canceled = await handler.HandleAsync(new TranslateScopeCommand(
            OperationId.Parse("op-cancel"), _fixture.Scope("scope-cancel", R1, WorkspaceFixture.U1), "en"), cancellation.Token);
        Assert.True(canceled.IsCanceled);

        var ledger = await _fixture.OpenAsync();
        var failedEntry = await ledger.GetOperationAsync(OperationId.Parse("op-fail"), default);
        Assert.Equal((OperationExecutionStatus.Failed, "worker.timed_out"), (failedEntry!.Status, failedEntry.ErrorCode));
        Assert.Equal(OperationExecutionStatus.Canceled, (await ledger.GetOperationAsync(OperationId.Parse("op-cancel"), default))!.Status);
        // Neither failed run committed anything, so the workspace is still at revision 1. The
        // ledger keeps each run's final status and error code.
        Assert.Equal(1, (await ledger.LoadAsync(_fixture.WorkspaceId, default))!.Revision.Value);
    }

    [Fact]
    public async Task ApplyCandidate_ExistingAndManualCandidatesSurviveReload()
    {
        var store = await _fixture.CreateAsync(1, 2);
        var translated = await _fixture.TranslateAsync(store, R1, "op-translate", WorkspaceFixture.U1, WorkspaceFixture.U2);
        // U1 takes an existing worker candidate by id. U2 names no existing candidate and instead
        // supplies a manual candidate with its own id, text and language.
        var applied = await new ApplyCandidateHandler(store).HandleAsync(new ApplyCandidateCommand(
            OperationId.Parse("op-apply"),
            _fixture.Scope("scope-apply", translated.Revision, WorkspaceFixture.U1, WorkspaceFixture.U2),
            [
                new ApplyCandidateSelection(WorkspaceFixture.U1, translated.Candidates[0].Id),
                new ApplyCandidateSelection(WorkspaceFixture.U2, null, CandidateId.Parse("manual-2"), "Hand text", "en")
            ]), default);
        Assert.True(applied.IsSuccess, applied.Error?.Message);
        // The states come back in selection order, each pointing at the candidate it selected.
        Assert.Equal([translated.Candidates[0].Id.Value, "manual-2"], applied.Value!.States.Select(s => s.CurrentCandidateId!.Value.Value));

        // The read scope names only U2, so the projection holds one unit, read through a new
        // store.
        var projection = await new GetWorkspaceHandler(await _fixture.OpenAsync()).HandleAsync(
            new GetWorkspaceCommand(_fixture.Scope("scope-read", applied.Value.Revision, WorkspaceFixture.U2)), default);
        var unit = Assert.Single(projection.Value!.Units);
        Assert.Equal("manual-2", unit.ReviewState.CurrentCandidateId!.Value.Value);
        // The manual candidate is stored as a candidate with source "manual", next to any others
        // for that unit.
        Assert.Contains(unit.Candidates, candidate => candidate.TargetText == "Hand text" && candidate.Source == "manual");
        // Exactly one history entry is listed, and its scope keeps both units it named, not only
        // the read scope's U2.
        Assert.Equal(2, projection.Value.History.Single().Scope.ExplicitUnitIds.Count);
    }

    [Fact]
    public async Task SetReviewDecision_StoresDecisionAndRejectsAStaleScope()
    {
        var store = await _fixture.CreateAsync(1);
        var handler = new SetReviewDecisionHandler(store);
        // The reason is given with surrounding spaces. The stored history shows it trimmed to
        // "checked".
        var decided = await handler.HandleAsync(new SetReviewDecisionCommand(
            OperationId.Parse("op-decide"), _fixture.Scope("scope-decide", R1, WorkspaceFixture.U1),
            [new ReviewDecisionSelection(WorkspaceFixture.U1, ReviewDecision.Approved, " checked ")]), default);
        Assert.Equal(ReviewDecision.Approved, Assert.Single(decided.Value!.States).Decision);

        // This scope still expects R1, but the first decision moved the workspace to 2. It is
        // refused, and the error reports current revision 2.
        var stale = await handler.HandleAsync(new SetReviewDecisionCommand(
            OperationId.Parse("op-decide-2"), _fixture.Scope("scope-decide-2", R1, WorkspaceFixture.U1),
            [new ReviewDecisionSelection(WorkspaceFixture.U1, ReviewDecision.Rejected, "no")]), default);
        Assert.Equal(("workspace.revision_conflict", 2L), (stale.Error!.Code, stale.Error.CurrentRevision));

        var reloaded = await (await _fixture.OpenAsync()).LoadAsync(_fixture.WorkspaceId, default);
        // Only the first decision reached the history; the refused one left no entry.
        var entry = Assert.Single(reloaded!.ReviewHistory);
        Assert.Equal(("checked", ReviewDecision.Approved), (entry.Reason, entry.Decision));
    }

    [Fact]
    public async Task SetProtection_StoresProtectionAcrossReload()
    {
        var store = await _fixture.CreateAsync(1);
        var result = await new SetProtectionHandler(store).HandleAsync(new SetProtectionCommand(
            OperationId.Parse("op-protect"), _fixture.Scope("scope-protect", R1, WorkspaceFixture.U1),
            [new ProtectionSelection(WorkspaceFixture.U1, ProtectionPolicy.ExcludedFromAuto)]), default);
        Assert.True(result.IsSuccess);
        var reloaded = await (await _fixture.OpenAsync()).LoadAsync(_fixture.WorkspaceId, default);
        Assert.True(reloaded!.TryGetReviewState(WorkspaceFixture.U1, out var state));
        // The state records the revision at which the protection was set, which is 2.
        Assert.Equal((ProtectionPolicy.ExcludedFromAuto, 2L), (state.Protection, state.UpdatedRevision.Value));
    }

    [Fact]
    public async Task AnalyzeCadGrouping_MergesNeighboursOnOneLine()
    {
        // The null second argument takes no grouping service beyond the store.
        var store = await _fixture.CreateAsync(1, 2, 3);
        var analysis = await new AnalyzeCadGroupingHandler(store, null).HandleAsync(new AnalyzeCadGroupingCommand(
            _fixture.Scope("scope-group", R1, WorkspaceFixture.U1, WorkspaceFixture.U2, WorkspaceFixture.U3), "en", 0.9, []),
            default);
        // s1 and s2 lie 0.625 apart on one baseline and form one group, while s3, 47.5 above them,
        // stays alone. The expected order lists the u3 group first.
        Assert.Equal(
            [["u3"], ["u1", "u2"]],
            analysis.Value!.Groups.Select(group => group.MemberUnitIds.Select(id => id.Value).ToArray()));
    }

    [Fact]
    public async Task LayoutCandidatesAndEvaluation_AskForShorterTextOnlyWhenNothingFits()
    {
        var store = await _fixture.CreateAsync(1);
        var translated = await _fixture.TranslateAsync(store, R1, "op-translate", WorkspaceFixture.U1);
        var scope = _fixture.Scope("scope-layout", translated.Revision, WorkspaceFixture.U1);
        var built = await new BuildCadLayoutCandidatesHandler(store, null).HandleAsync(new BuildCadLayoutCandidatesCommand(
            scope, [new CadLayoutTranslationSelection(WorkspaceFixture.U1, translated.Candidates[0].Id)]), default);
        var set = Assert.Single(built.Value!.Items);
        // Each layout set offers its candidates in this strategy order, and the probe helper
        // matches on their priority.
        Assert.Equal(
            [CadLayoutStrategy.Natural, CadLayoutStrategy.AdjustWidthFactor, CadLayoutStrategy.ReduceTextHeight],
            set.Candidates.Select(candidate => candidate.Strategy));

        var evaluate = new EvaluateCadLayoutHandler(store, null, null);
        // Only the candidate with priority 1 fits; the others get the too-small cell. That
        // candidate is Candidates[1], and it is the one recommended.
        var fits = await evaluate.HandleAsync(new EvaluateCadLayoutCommand(
            scope, [WorkspaceFixture.Probes(set, candidate => candidate.Priority == 1)]), default);
        var decision = Assert.Single(fits.Value!.Items).Decision;
        Assert.Equal((CadLayoutDecisionStatus.PreviewReady, set.Candidates[1].CandidateId),
            (decision.Status, decision.RecommendedCandidate!.CandidateId));
        // When no candidate fits, the decision asks for a shorter translation instead of
        // recommending a layout.
        var overflow = await evaluate.HandleAsync(new EvaluateCadLayoutCommand(
            scope, [WorkspaceFixture.Probes(set, _ => false)]), default);
        Assert.Equal(CadLayoutDecisionStatus.ShorterTranslationRequired, overflow.Value!.Items[0].Decision.Status);
    }

    [Fact]
    public async Task WritebackPlanAndReceipt_AreListedAndReplayedAfterReload()
    {
        var store = await _fixture.CreateAsync(1, 2);
        var translated = await _fixture.TranslateAsync(store, R1, "op-translate", WorkspaceFixture.U1, WorkspaceFixture.U2);
        var units = new[] { WorkspaceFixture.U1, WorkspaceFixture.U2 };
        var built = await new BuildCadLayoutCandidatesHandler(store).HandleAsync(new BuildCadLayoutCandidatesCommand(
            _fixture.Scope("scope-layout", translated.Revision, units),
            translated.Candidates.Select(c => new CadLayoutTranslationSelection(c.UnitId, c.Id)).ToArray()), default);
        // Every candidate of every set fits, so the plan can only turn on which candidate is
        // adopted.
        var evidence = built.Value!.Items.Select(set => WorkspaceFixture.Probes(set, _ => true)).ToArray();
        // The index into Candidates picks the adopted layout for every set alike.
        CadLayoutAdoption Adopt(CadLayoutCandidateSet set, int priority) => new(
            set.Unit.Id, set.TranslationCandidate.Id, set.Candidates[priority].CandidateId, CadLayoutAdoptionSource.QuickPolicy);

        var planner = new BuildCadWritebackPlanHandler(store, null, null);
        BuildCadWritebackPlanCommand Command(string id, int priority) => new(
            OperationId.Parse(id), _fixture.Scope("scope-" + id, translated.Revision, units), evidence,
            built.Value.Items.Select(set => Adopt(set, priority)).ToArray(), "clone_to_layer", "en", "TW_EN", "quick");
        // Adopting index 1, while every candidate fits, is refused as an invalid plan. Adopting
        // index 0 below succeeds.
        var notRecommended = await planner.HandleAsync(Command("op-plan-0", 1), default);
        Assert.Equal("writeback.plan_invalid", notRecommended.Error?.Code);
        var plan = (await planner.HandleAsync(Command("op-plan", 0), default)).Value!;
        // The plan commits revision 3 (create 1, translate 2, plan 3), with one item per unit.
        Assert.Equal((3L, 2), (plan.ResultRevision.Value, plan.Items.Count));

        // The receipt reports U1 as applied and U2 as failed with "cad.commit_failed", against the
        // plan's id and hash.
        var receipt = CadWritebackReceipt.Create(
            plan.OperationId, plan.PlanHash, WorkspaceFixture.Identity, WorkspaceFixture.Instance, "25.1",
            [
                CadWritebackReceiptItem.Create(WorkspaceFixture.U1, CadWritebackItemOutcome.Applied, "A1", "B1", null, true, WorkspaceFixture.Now),
                CadWritebackReceiptItem.Create(WorkspaceFixture.U2, CadWritebackItemOutcome.Failed, "A2", null, "cad.commit_failed", true, null)
            ],
            WorkspaceFixture.Now);
        var recorded = await new RecordCadWritebackReceiptHandler(store).HandleAsync(
            new RecordCadWritebackReceiptCommand(_fixture.WorkspaceId, plan.ResultRevision, receipt), default);
        // Recording the receipt commits revision 4. Its counts follow the two item outcomes: one
        // applied, none skipped, one failed.
        Assert.Equal((4L, 1, 0, 1), (recorded.Value!.Revision.Value, recorded.Value.AppliedCount, recorded.Value.SkippedCount, recorded.Value.FailedCount));

        // The listing is filtered to U2 and read through a new store. It still finds the single
        // plan, and its receipt matches the one recorded.
        var listed = await new GetCadWritebackOperationsHandler(await _fixture.OpenAsync()).HandleAsync(
            new GetCadWritebackOperationsCommand(_fixture.WorkspaceId, [WorkspaceFixture.U2]), default);
        Assert.Equal(4, listed.Value!.Revision.Value);
        var operation = Assert.Single(listed.Value.Operations);
        Assert.Equal(plan.PlanHash, operation.Plan.PlanHash);
        Assert.True(operation.Receipt!.HasSameFacts(receipt));
    }

    [Fact]
    public async Task WritebackPlan_TakesAManualCandidate()
    {
        var store = await _fixture.CreateAsync(1);
        var manual = CandidateId.Parse("manual-1");
        // Only a manual candidate exists here; no translation ran before it.
        var applied = (await new ApplyCandidateHandler(store).HandleAsync(new ApplyCandidateCommand(
            OperationId.Parse("op-apply"), _fixture.Scope("scope-apply", R1, WorkspaceFixture.U1),
            [new ApplyCandidateSelection(WorkspaceFixture.U1, null, manual, "Hand text", "en")]), default)).Value!;
        var set = Assert.Single((await new BuildCadLayoutCandidatesHandler(store).HandleAsync(new BuildCadLayoutCandidatesCommand(
            _fixture.Scope("scope-layout", applied.Revision, WorkspaceFixture.U1),
            [new CadLayoutTranslationSelection(WorkspaceFixture.U1, manual)]), default)).Value!.Items);
        // The adoption refers to the manual candidate id, so planning must resolve candidates from
        // manual selections as well.
        var plan = await new BuildCadWritebackPlanHandler(store, null, null).HandleAsync(new BuildCadWritebackPlanCommand(
            OperationId.Parse("op-plan"), _fixture.Scope("scope-plan", applied.Revision, WorkspaceFixture.U1),
            [WorkspaceFixture.Probes(set, _ => true)],
            [new CadLayoutAdoption(set.Unit.Id, manual, set.Candidates[0].CandidateId, CadLayoutAdoptionSource.QuickPolicy)],
            "clone_to_layer", "en", "TW_EN", "quick"), default);
        Assert.True(plan.IsSuccess, plan.Error?.Message);
        // The plan item carries the manual text as its target text.
        Assert.Equal("Hand text", Assert.Single(plan.Value!.Items).TargetText);
    }

    [Fact]
    public async Task GetOperationStatus_UnknownOrForeignOperationIsNotFound()
    {
        var store = await _fixture.CreateAsync(1);
        await _fixture.TranslateAsync(store, R1, "op-translate", WorkspaceFixture.U1);
        var handler = new GetOperationStatusHandler(store);
        var unknown = await handler.HandleAsync(
            new GetOperationStatusCommand(OperationId.Parse("op-missing"), _fixture.WorkspaceId), default);
        // The operation exists but belongs to ws-1. Asking under another workspace gets the same
        // not-found answer as an unknown id.
        var foreign = await handler.HandleAsync(
            new GetOperationStatusCommand(OperationId.Parse("op-translate"), WorkspaceId.Parse("ws-other")), default);
        Assert.Equal("operation.not_found", unknown.Error?.Code);
        Assert.Equal("operation.not_found", foreign.Error?.Code);
    }
}
