/*
 * Runs one workspace through every command the plug-in sends, in order, against a started host
 * with the fixture provider. Each mutating call takes the revision returned by the previous one,
 * and the test checks the results. Translation goes through the worker and reports progress
 * stages. It is followed by review, protection, grouping and layout candidates. Layout probes are
 * then built from those candidates and evaluated, the writeback plan is made from the same probes,
 * and finally the receipt for that plan is recorded and listed.
 */
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;

namespace Pelrenor.LocalHost.Tests;

/// <summary>
/// The plug-in's whole workspace path through the host: create and attach a drawing, translate
/// through the real worker (fixture provider) with progress, review, group, lay out, plan the
/// writeback and record its receipt.
/// </summary>
public sealed class WorkspaceTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task Workspace_commands_run_from_creation_to_writeback_receipt()
    {
        await using var host = HostRun.Create();
        var client = await host.StartAsync();
        // The provider is switched before any workspace exists, so the translate step below runs
        // on the fixture provider.
        await Samples.UseProviderAsync(client, "fixture", "core-console");
        var created = await client.CreateWorkspaceAsync("operation_create", "ws-1", Samples.Drawing("instance-1"), Ct);
        // A new workspace starts at revision 1 with the one unit of the sample drawing.
        Assert.Equal((1L, 1), (created.Revision, created.UnitCount));
        // Expected revision 7 against a workspace at 1 is refused, and the error carries the
        // current revision 1 so a caller can reload and retry.
        var stale = await Assert.ThrowsAsync<LocalRemoteException>(() =>
            client.AttachCadScopeAsync("cad-attach-stale", "ws-1", 7, Samples.Drawing("instance-1"), Ct));
        Assert.Equal(("workspace.revision_conflict", (long?)1), (stale.Code, stale.CurrentRevision));
        var attached = await client.AttachCadScopeAsync("cad-attach-1", "ws-1", 1, Samples.Drawing("instance-1"), Ct);

        var stages = new List<string>();
        // Progress reports land in stages, and the assertions below need at least a "translating"
        // stage among them.
        var translated = await client.TranslateScopeAsync("operation_translate", "ws-1", attached.Revision, Samples.Translate(), new Samples.Progress(stages), Ct);
        var candidate = Assert.Single(translated.Candidates);
        Assert.Contains("[fixture:core-console:en]", candidate.TargetText);
        Assert.Contains("⟨F1⟩", candidate.TargetText);
        Assert.Contains("translating", stages);
        // The status of a finished operation points at the revision its result produced, here
        // translated.Revision.
        var status = await client.GetStatusAsync("operation_translate", "ws-1", 0, Ct);
        Assert.Equal(("completed", (long?)translated.Revision), (status.Status, status.ResultRevision));
        // Status lookups are by operation id, and an id never used in this workspace gives
        // operation.not_found instead of an empty status.
        Assert.Equal("operation.not_found", (await Assert.ThrowsAsync<LocalRemoteException>(() => client.GetStatusAsync("operation_unknown", "ws-1", 0, Ct))).Code);

        // From here each step passes on the revision of the previous result. The read, apply,
        // decide and protect calls each build on the last.
        var revision = translated.Revision;
        var read = await client.GetWorkspaceAsync("operation_get", "ws-1", revision, new GetWorkspaceRequestDto { ScopeId = "scope-get", ExplicitUnitIds = ["unit-1"] }, Ct);
        Assert.Equal(candidate.CandidateId, Assert.Single(Assert.Single(read.Units).Candidates).CandidateId);
        var applied = await client.ApplyCandidateAsync("operation_apply", "ws-1", revision, new ApplyCandidateRequestDto
        {
            ScopeId = "scope-apply", ExplicitUnitIds = ["unit-1"], Selections = [new CandidateSelectionDto { UnitId = "unit-1", CandidateId = candidate.CandidateId }]
        }, Ct);
        Assert.Equal(candidate.CandidateId, Assert.Single(applied.States).CurrentCandidateId);
        var decided = await client.SetReviewDecisionAsync("operation_decide", "ws-1", applied.Revision, new SetReviewDecisionRequestDto
        {
            ScopeId = "scope-decide", ExplicitUnitIds = ["unit-1"], Selections = [new ReviewDecisionSelectionDto { UnitId = "unit-1", Decision = "needs_expert", Reason = "term check" }]
        }, Ct);
        Assert.Equal("needs_expert", Assert.Single(decided.States).Decision);
        var protectedState = await client.SetProtectionAsync("operation_protect", "ws-1", decided.Revision, new SetProtectionRequestDto
        {
            ScopeId = "scope-protect", ExplicitUnitIds = ["unit-1"], Selections = [new ProtectionSelectionDto { UnitId = "unit-1", Protection = "none" }]
        }, Ct);
        // Grouping, layout and evaluation below all use this protected revision; none of them is
        // given a newer one.
        revision = protectedState.Revision;
        Assert.Equal("set_protection", Assert.Single(protectedState.History).Action);

        var grouping = await client.AnalyzeCadGroupingAsync("operation_group", "ws-1", revision, new AnalyzeCadGroupingRequestDto
        {
            ScopeId = "scope-group", ExplicitUnitIds = ["unit-1"], SourceLanguage = "zh-CN"
        }, Ct);
        Assert.Equal(["unit-1"], Assert.Single(grouping.Groups).MemberUnitIds);
        var layouts = await client.BuildCadLayoutCandidatesAsync("operation_layout", "ws-1", revision, new BuildCadLayoutCandidatesRequestDto
        {
            ScopeId = "scope-layout", Selections = [new CadLayoutTranslationSelectionDto { UnitId = "unit-1", TranslationCandidateId = candidate.CandidateId }]
        }, Ct);
        // Every layout candidate gets one successful probe with the same 8 by 2.5 box as
        // measurement and as fit bounds. An owner-unbounded region leaves no limit for it to
        // exceed, so the evaluation can recommend a candidate.
        var probes = new CadLayoutProbeSetDto
        {
            UnitId = "unit-1", TranslationCandidateId = candidate.CandidateId, ProbeVersion = "autocad-2026.v3", DrawingInstanceId = "instance-1",
            SourceFingerprint = Samples.Fingerprint, StyleFingerprint = HostRun.Sha("style"), GeometryFingerprint = HostRun.Sha("geometry"),
            Probes = Assert.Single(layouts.Items).Candidates.Select(layout => new CadLayoutProbeResultDto
            {
                CandidateHash = layout.CandidateHash,
                MeasurementSucceeded = true,
                Measurement = new CadNativeTextMeasurementDto { LineCount = 1, Width = 8, Height = 2.5, Bounds = new CadBounds3Dto { Max = new CadVector3Dto { X = 8, Y = 2.5 } } },
                FitEvidence = new CadLayoutFitEvidenceDto
                {
                    CoordinateSystem = CadLayoutCoordinateSystemValues.SourceTextLocalV1,
                    CandidateBounds = new CadBounds3Dto { Max = new CadVector3Dto { X = 8, Y = 2.5 } },
                    RegionKind = CadAvailableRegionKindValues.OwnerUnbounded
                },
                MeasuredAt = DateTimeOffset.UtcNow
            }).ToList()
        };
        // With all probes measured and fitting, the single unit's decision comes back PreviewReady
        // with a recommended layout id.
        var evaluated = await client.EvaluateCadLayoutAsync("operation_evaluate", "ws-1", revision, new EvaluateCadLayoutRequestDto { ScopeId = "scope-evaluate", Items = [probes] }, Ct);
        var decision = Assert.Single(evaluated.Items);
        Assert.Equal(CadLayoutDecisionStatusValues.PreviewReady, decision.Status);

        // The plan is given the very probes that were evaluated as its layout evidence, and it
        // adopts the recommended layout under the development-fixture policy.
        var plan = await client.BuildCadWritebackPlanAsync("operation_plan", "ws-1", revision, new BuildCadWritebackPlanRequestDto
        {
            ScopeId = "scope-plan", LayoutEvidence = [probes], TargetLanguage = "en", TargetLayer = "TW_EN", DeliveryPolicy = CadDeliveryPolicyValues.DevelopmentFixture,
            Adoptions = [new CadLayoutAdoptionDto { UnitId = "unit-1", TranslationCandidateId = candidate.CandidateId, LayoutCandidateId = decision.RecommendedCandidateId!, Source = CadLayoutAdoptionSourceValues.DevelopmentFixture }]
        }, Ct);
        // The planned item keeps the layout that the evaluation recommended.
        Assert.Equal(decision.RecommendedCandidateId, Assert.Single(plan.Items).Layout.CandidateId);
        // The receipt is sent at the plan's revision and names operation_plan and its plan hash.
        // Its one item reports Applied with the source left unchanged, which gives an applied
        // count of 1.
        var receipt = await client.RecordCadWritebackReceiptAsync("operation_receipt", "ws-1", plan.Revision, new CadWritebackReceiptDto
        {
            OperationId = "operation_plan", PlanHash = plan.PlanHash, DrawingIdentity = "sample.dwg", DrawingInstanceId = "instance-1", HostVersion = "25.1", CompletedAt = DateTimeOffset.UtcNow,
            Items = [new CadWritebackReceiptItemDto { UnitId = "unit-1", Outcome = CadWritebackOutcomeValues.Applied, SourceHandle = "1A", TargetHandle = "2B", SourceUnchanged = true, CommittedAt = DateTimeOffset.UtcNow }]
        }, Ct);
        Assert.Equal(1, receipt.AppliedCount);
        // Listing writeback operations for the unit pairs the plan with its recorded receipt, so
        // both the hash and the "applied" outcome come back together.
        var operations = await client.GetCadWritebackOperationsAsync("operation_operations", "ws-1", new GetCadWritebackOperationsRequestDto { ExplicitUnitIds = ["unit-1"] }, Ct);
        var operation = Assert.Single(operations.Operations);
        Assert.Equal((plan.PlanHash, "applied"), (operation.Plan.PlanHash, Assert.Single(operation.Receipt!.Items).Outcome));
    }
}
