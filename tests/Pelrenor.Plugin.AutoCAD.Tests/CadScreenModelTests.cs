/*
 * Checks the plug-in's screens in two ways. One test runs their commands through the shared
 * CadConsole and expects a refusal message from each, with no exception. Another builds a Document
 * in process over the fixture's host pipe and opens the same drawing's workspace again after
 * translate and adopt, after a queued layout writeback, and after a receipt retry. It checks each
 * time that the drawing's binding still leads to the same workspace. The remaining tests exercise
 * the review model, workspace rows and recognition plan check directly, using small DTO builders
 * at the end.
 */
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;
using Pelrenor.Plugin.AutoCAD.UI;
using Xunit;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Pelrenor.Plugin.AutoCAD.Tests;

/// <summary>
/// The plug-in's screens: their commands in the console host (which has no UI), and the UI-free
/// rules the windows rest on: the layout review grid and the writeback plan it asks for, the
/// workspace grid's row projection, and the recognition window's check of host plan replies.
/// </summary>
[Collection("cad")]
public sealed class CadScreenModelTests(CadConsole cad)
{
    [Fact]
    public void Screen_commands_stop_before_their_windows_in_the_console_host()
    {
        // The seven commands run in one console session on a copied sample drawing, so the output
        // holds every refusal in turn.
        var (output, _) = cad.Run(cad.CopyTestData("sample.dwg"), new Dictionary<string, string>(),
            ["TW_SHOW_PANEL", "TW_WORKSPACE", "TW_RECOVER_TEXT", "TW_INTERNAL_WORKSPACE_LAYOUT", "TW_INTERNAL_WORKSPACE_LOCATE", "TW_INTERNAL_LAYOUT_PREVIEW_REFRESH", "TW_INTERNAL_LAYOUT_WRITEBACK"]);

        // Each window command prints its own refusal in the console host instead of opening a
        // window.
        Assert.Contains("无法打开翻译工作区：翻译工作区只支持 AutoCAD 图形界面。", output);
        Assert.Contains("散线输入窗口需要完整 AutoCAD 图形界面。", output);
        Assert.Contains("没有等待执行的工作区版面 preview 请求。", output);
        Assert.Contains("没有等待执行的版面写回请求。", output);
        // Beyond the expected messages, no exception text may appear in the output.
        Assert.DoesNotContain("Exception", output);
    }

    /// <summary>
    /// TW_WORKSPACE on the same drawing after the window's translate and adopt, again after
    /// TW_INTERNAL_LAYOUT_WRITEBACK, and again after a receipt registered by the review window's
    /// retry: each moved the workspace to a new revision, which the drawing's binding must follow
    /// for Open to load the bound workspace.
    /// </summary>
    [Fact]
    public void WorkspaceReopensOnItsDrawingAfterWindowChangesAndAWriteback()
    {
        // The drawing is read into a database and wrapped in a Document through the collection's
        // non-public Add. This gives the plug-in code a real Document without the full
        // application.
        var database = new Database(false, true);
        database.ReadDwgFile(cad.CopyTestData("sample.dwg"), FileOpenMode.OpenForReadAndAllShare, true, null);
        var documents = CoreApplication.DocumentManager;
        var document = (Document)typeof(DocumentCollection).GetMethod("Add", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(documents, [database])!;
        // The variable routes LocalClientFactory to the shared fixture host; the finally block
        // clears it again.
        Environment.SetEnvironmentVariable("PELRENOR_DEV_LOCALHOST_PIPE", cad.PipeName);
        Assembly.SetEntryAssembly(Assembly.LoadFrom(Path.ChangeExtension(CadConsole.ConsolePath, ".dll")));
        try
        {
            var client = LocalClientFactory.CreateForCurrentUser();
            // Settings are written back with the revision they were read at, switching the
            // provider to fixture before the first Open.
            var settings = client.GetSettingsAsync(CancellationToken.None).GetAwaiter().GetResult();
            settings.Settings.ProviderId = "fixture";
            client.UpdateSettingsAsync(settings.Settings, settings.Revision, CancellationToken.None).GetAwaiter().GetResult();
            var session = Open(client, document, "reopen-1");
            var units = session.ExplicitUnitIds.ToList();

            // The window's translate and adopt actions, each followed by its reload at the new revision.
            var translated = client.TranslateScopeAsync("reopen-translate", session.WorkspaceId, session.Projection.Revision, new TranslateScopeRequestDto
            {
                ScopeId = "reopen-translate-scope", ExplicitUnitIds = units, SourceLanguage = "zh-CN", TargetLanguage = "en", Domain = "cad"
            }, null, CancellationToken.None).GetAwaiter().GetResult();
            var adopted = client.ApplyCandidateAsync("reopen-apply", session.WorkspaceId, translated.Revision, new ApplyCandidateRequestDto
            {
                ScopeId = "reopen-apply-scope", ExplicitUnitIds = units,
                Selections = translated.Candidates.Select(candidate => new CandidateSelectionDto { UnitId = candidate.UnitId, CandidateId = candidate.CandidateId }).ToList()
            }, CancellationToken.None).GetAwaiter().GetResult();
            // The binding follows the adopted revision, so the next Open finds the workspace at
            // the revision the host now holds.
            WorkspaceBindingStore.Advance(document, session.Lease, session.Binding, adopted.Revision);

            var reopened = Open(client, document, "reopen-2");
            Assert.Equal(session.WorkspaceId, reopened.WorkspaceId);
            // Every reopened unit carries the candidate adopted above.
            Assert.All(reopened.Projection.Units, unit => Assert.NotNull(unit.CurrentCandidateId));

            // The layout review's writeback of every ready unit, as the review window queues it.
            var selections = reopened.Projection.Units.Select(unit => new CadLayoutTranslationSelectionDto { UnitId = unit.UnitId, TranslationCandidateId = unit.CurrentCandidateId! }).ToArray();
            // Layout candidates are prepared from the already adopted translations, one selection
            // per unit, without a new translation.
            var cycle = new CadTranslationLayoutOrchestrator().PrepareExistingCandidates(client, document, reopened.Lease, reopened.Projection, reopened.Extraction.Units, selections, "reopen-layout");
            var review = new CadLayoutReviewSession(document, reopened.Lease, reopened.WorkspaceId, reopened.Projection.Revision, reopened.Projection, reopened.Binding,
                "en", "PELRENOR_TRANSLATION_EN", cycle, () => true);
            var plan = new CadLayoutReviewModel(cycle.Candidates, cycle.Probe.EvaluationRequest, cycle.Decision, reopened.Projection).CreatePlanRequest("reopen-writeback-scope", "en", "PELRENOR_TRANSLATION_EN");
            // The fixture's candidates are synthetic: written under the development policy, as TW_DEV_CAD_VERTICAL_SLICE does.
            plan.DeliveryPolicy = "development_fixture";
            plan.Adoptions.ForEach(adoption => adoption.Source = "development_fixture");
            // The queued request is placed in the manager's private _pendingWriteback field, where
            // the window would leave it. Without it the command only reports that no writeback is
            // waiting, as the first test shows.
            typeof(CadLayoutReviewWindowManager).GetField("_pendingWriteback", BindingFlags.Instance | BindingFlags.NonPublic)!
                .SetValue(CadLayoutReviewWindowManager.Instance, new CadLayoutReviewWritebackRequest(review, "reopen-writeback", plan));
            // The command runs to its last step, the report to the review window, which needs WPF.
            Assert.IsType<FileNotFoundException>(Record.Exception(new Commands.CadWorkspaceCommands().ExecuteLayoutWriteback));
            // No receipt left pending means the writeback's receipt reached the host before the
            // command failed at its report step.
            Assert.False(CadLayoutReviewWindowManager.Instance.HasPendingReceipt(reopened.WorkspaceId));

            var again = Open(client, document, "reopen-3");
            Assert.Equal(reopened.WorkspaceId, again.WorkspaceId);

            // A writeback whose receipt registration failed, registered by the review window's retry.
            var retryCycle = new CadTranslationLayoutOrchestrator().PrepareExistingCandidates(client, document, again.Lease, again.Projection, again.Extraction.Units, selections, "retry-layout");
            // The review is copied with the lease, revision, projection, binding and layout of the
            // third Open, so the retry works against the current state.
            var retryReview = review with { Lease = again.Lease, Revision = again.Projection.Revision, Projection = again.Projection, Binding = again.Binding, Layout = retryCycle };
            // The host rebuilds the earlier plan request at the current revision, and the
            // plug-in's executor applies that plan to the document.
            var retryPlan = client.BuildCadWritebackPlanAsync("retry-writeback", again.WorkspaceId, again.Projection.Revision, plan, CancellationToken.None).GetAwaiter().GetResult();
            var receipt = new CadWritebackExecutor().Execute(document, again.Lease, again.WorkspaceId, retryPlan, "test");
            // The receipt is held as pending in the manager. The retry then registers it, and
            // ReceiptPending turns false.
            CadLayoutReviewWindowManager.Instance.RetainReceipt(new PendingCadWritebackReceipt(again.WorkspaceId, retryPlan, receipt, retryReview));
            Assert.False(CadLayoutReviewWindowManager.Instance.RetryReceiptAsync(again.WorkspaceId).GetAwaiter().GetResult().ReceiptPending);
            Assert.Equal(reopened.WorkspaceId, Open(client, document, "reopen-4").WorkspaceId);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PELRENOR_DEV_LOCALHOST_PIPE", null);
            // The document is closed through the non-public Close even when an assertion fails, so
            // the next test starts without it.
            typeof(DocumentCollection).GetMethod("Close", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(documents, [document]);
        }
    }

    /// <summary>TW_WORKSPACE_ALL's path into the coordinator: every supported text, a lease, one extraction.</summary>
    private static CadWorkspaceSession Open(LocalClient client, Document document, string operation)
    {
        // The identity is a hash of the document's path. Each Open takes a new lease and a full
        // extraction, so every reopen starts from the drawing as it now stands.
        var identity = CadDrawingIdentity.ComputePathHash(document.Name);
        var lease = CadDocumentControllerRegistry.Capture(document, identity);
        var objectIds = CadSnapshotExtractor.CollectAllSupported(document);
        var extraction = new CadSnapshotExtractor().Extract(document, objectIds, identity, lease.DrawingInstanceId);
        return new CadWorkspaceCoordinator().Open(client, document, lease, extraction, objectIds, operation, CancellationToken.None);
    }

    [Fact]
    public void LayoutReviewOffersReadyRecommendationsAndPlansOnlyIncludedOnesAsUserAdoptions()
    {
        // Three units with ids derived from the unit name, so sets, probes, decisions and
        // projection rows line up by "tc-", "layout-" and "hash-" prefixes.
        var candidates = new BuildCadLayoutCandidatesResultDto { Items = [Set("u1"), Set("u2"), Set("u3")] };
        var evaluation = new EvaluateCadLayoutRequestDto { Items = [Probes("u1"), Probes("u2"), Probes("u3")] };
        var decision = new EvaluateCadLayoutResultDto
        {
            Items = [Decision("u1", "preview_ready"), Decision("u2", "shorter_translation_required"), Decision("u3", "preview_ready")]
        };
        var model = new CadLayoutReviewModel(candidates, evaluation, decision, Projection("u1", "u2", "u3"));
        var changes = 0;
        model.SelectionChanged += (_, _) => changes++;

        // u2's decision requires a shorter translation, so it is left out of the items and counted
        // as blocked; u1 and u3 are offered and included.
        Assert.Equal(["u1", "u3"], model.Items.Select(item => item.UnitId));
        Assert.Equal((1, 2), (model.BlockedCount, model.IncludedCount));
        Assert.Equal("source u3", model.Items[1].SourceText);

        // Excluding u1 raises SelectionChanged once, and the plan built next covers only u3.
        model.Items[0].IsIncluded = false;
        var plan = model.CreatePlanRequest("scope-1", "en", "PELRENOR_TRANSLATION_EN");

        Assert.Equal(1, changes);
        Assert.Equal(["layout-u3"], model.GetPreviewChoices().Select(choice => choice.Candidate.CandidateId));
        // The plan defaults to clone_to_layer under the formal policy, and its one adoption is
        // marked as a user choice.
        Assert.Equal(("scope-1", "en", "PELRENOR_TRANSLATION_EN", "clone_to_layer", "formal"),
            (plan.ScopeId, plan.TargetLanguage, plan.TargetLayer, plan.Mode, plan.DeliveryPolicy));
        var adoption = Assert.Single(plan.Adoptions);
        Assert.Equal(("u3", "tc-u3", "layout-u3", "user"),
            (adoption.UnitId, adoption.TranslationCandidateId, adoption.LayoutCandidateId, adoption.Source));
        Assert.Equal(["u3"], plan.LayoutEvidence.Select(item => item.UnitId));

        // Including all recommendations again raises one more change and brings the count back to
        // 2.
        model.IncludeAllRecommendations();
        Assert.Equal((2, 2), (changes, model.IncludedCount));
        foreach (var item in model.Items) item.IsIncluded = false;
        // A plan with nothing included is refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => model.CreatePlanRequest("scope-2", "en", "L"));
    }

    [Fact]
    public void WorkspaceRowShowsTheCurrentCandidateAndItsQaCodesOnce()
    {
        // The unit's current candidate is c2, which carries a duplicated QA code and a confidence
        // of 0.876.
        var unit = new WorkspaceUnitProjection(
            "u1", "s1", "原文", "fp", "2A", "MText", "c2", "approved", "manual_locked",
            [
                Candidate("c1", "first", "baidu", null),
                Candidate("c2", "second", "deepseek", 0.876, "qa.length", "translation.request_reused", "qa.length")
            ]);

        var row = new CadWorkspaceRow(unit);

        Assert.Equal(("MText / 2A", "second", "en", "c2"), (row.ObjectInfo, row.CurrentTargetText, row.TargetLanguage, row.SelectedCandidateId));
        // QA codes are listed in first-seen order, each once, so the repeated qa.length appears a
        // single time.
        Assert.Equal("qa.length, translation.request_reused", row.QaSummary);
        // Candidate options show the language and the source's display name. c2 adds the reuse
        // label and its confidence rounded to 0.88. c1 has no confidence, so its option shows
        // none.
        Assert.Equal(
            ["en · 百度: first", "en · DeepSeek · 同次重复复用 · 0.88: second"],
            row.CandidateOptions.Select(option => option.DisplayText));
    }

    [Fact]
    public void RecognitionWindowAcceptsOnlyHostPlansItCanRecompute()
    {
        // VerifySourcePlan is private and static, so it is found by name and called through
        // reflection. Its failures arrive wrapped in TargetInvocationException.
        var verify = typeof(CadWorkspaceRow).Assembly
            .GetType("Pelrenor.Plugin.AutoCAD.UI.CadRecognitionInputWindowManager")!
            .GetMethod("VerifySourcePlan", BindingFlags.NonPublic | BindingFlags.Static)!;
        var plan = new RecognizedSourcePlanDto
        {
            Id = "plan-1", DocumentId = "recognition_1", MappingId = "mapping-1", DocumentRevision = 3, ReviewRevision = 2,
            Style = new RecognizedSourceStyleDto { Handle = "11", Name = "Standard", FontFile = "txt.shx" },
            Rows = [new RecognizedSourcePlanRowDto { LineId = "line-1", Text = "阀门", ObjectType = "DBText", Height = 2.5 }]
        };
        // The style fingerprint is set before the plan hash, since the hash below is computed over
        // the plan including its style.
        plan.Style.Fingerprint = RecognizedSourcePlanFingerprint.Style(plan.Style);
        plan.PlanSha256 = RecognizedSourcePlanFingerprint.Compute(plan);

        // The untouched plan passes, and each change below fails with InvalidDataException.
        verify.Invoke(null, [plan]);
        // Changing one row's text after hashing makes the check fail.
        plan.Rows[0].Text = "阀";
        Assert.IsType<InvalidDataException>(Assert.Throws<TargetInvocationException>(() => verify.Invoke(null, [plan])).InnerException);
        plan.Rows[0].Text = "阀门";
        // Setting a target layer after the hash also fails, so the check covers the target layer
        // as well.
        plan.TargetLayer = "0";
        Assert.IsType<InvalidDataException>(Assert.Throws<TargetInvocationException>(() => verify.Invoke(null, [plan])).InnerException);
    }

    private static CadLayoutCandidateSetDto Set(string unit) => new()
    {
        UnitId = unit, TranslationCandidateId = "tc-" + unit, SourceHandle = "H" + unit, SourceObjectType = "DBText",
        Candidates = [new CadLayoutCandidateDto { CandidateId = "layout-" + unit, UnitId = unit, CandidateHash = "hash-" + unit, TargetText = "target " + unit, Strategy = "natural", TextHeight = 2.5, WidthFactor = 1 }]
    };

    private static CadLayoutProbeSetDto Probes(string unit) => new()
    {
        UnitId = unit, TranslationCandidateId = "tc-" + unit,
        Probes = [new CadLayoutProbeResultDto { CandidateHash = "hash-" + unit, MeasurementSucceeded = true }]
    };

    /// <summary>
    /// Only a preview_ready decision recommends a layout, the unit's "layout-" candidate; any other
    /// status leaves the recommendation null.
    /// </summary>
    private static CadLayoutDecisionDto Decision(string unit, string status) => new()
    {
        UnitId = unit, TranslationCandidateId = "tc-" + unit, Status = status,
        RecommendedCandidateId = status == "preview_ready" ? "layout-" + unit : null
    };

    /// <summary>
    /// Every unit gets a row with its current candidate "tc-" plus the unit name, no decision, no
    /// protection and no candidates.
    /// </summary>
    private static WorkspaceProjection Projection(params string[] units) => new(
        "workspace-1", 4, "scope", 4, "drawing", "instance",
        units.Select(unit => new WorkspaceUnitProjection(unit, "s" + unit, "source " + unit, "fp", "H" + unit, "DBText", "tc-" + unit, "undecided", "none", [])).ToArray(),
        []);

    /// <summary>
    /// Builds a candidate for unit u1 in language en with one QA finding per code given, duplicates
    /// kept.
    /// </summary>
    private static WorkspaceCandidateProjection Candidate(string id, string text, string source, double? confidence, params string[] qaCodes) => new(
        id, "u1", "fp", text, source, "translate", confidence, DateTimeOffset.UnixEpoch,
        qaCodes.Select(code => new TranslationQaFindingDto { Code = code }).ToArray(), "en");
}
