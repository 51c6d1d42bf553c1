using Pelrenor.Core.Translation;
using Xunit;

namespace Pelrenor.AgentWorkflow.Tests;

/// <summary>
/// The steps' rules, run through TranslationWorkflow on WorkflowScenario's request (fire pump unit
/// missing its glossary term after the draft, site plan unit, protected manual unit).
/// </summary>
public sealed class TranslationWorkflowStepsTests
{
    [Fact]
    public async Task ScenarioRepairsOnlyTheFailingUnitAndRevalidates()
    {
        var stages = new List<string>();
        var result = await Run(WorkflowScenario.CreateRequest(), progress: new SyncProgress(report =>
        {
            if (report.Status == "completed")
                stages.Add(report.StageName);
        }));

        Assert.Equal(TranslationWorkflowOutcome.Passed, result.Outcome);
        Assert.Equal((1, 1, 1), (result.DraftPasses, result.RepairPasses, result.ProtectedManualUnits));
        Assert.Equal(
            [("Fire Pump Room", "agent_workflow_repair"), ("Site Plan", "agent_workflow_draft"), ("Plant Room", "manual")],
            result.Session.Units.Select(unit => (unit.TargetText, unit.TranslationSource)));
        Assert.Empty(result.Issues);
        Assert.Equal(["准备范围与规则", "生成翻译初稿", "运行本地质量检查", "定向修正失败项", "再次质量检查"], stages);
    }

    [Theory]
    [InlineData("no_repair_rounds", TranslationWorkflowOutcome.RepairLimitReached, true)]
    [InlineData("manual_target_fails_check", TranslationWorkflowOutcome.NeedsManualReview, false)]
    [InlineData("provider_down", TranslationWorkflowOutcome.ProviderFailure, false)]
    public async Task ValidationEndsWithoutRepairWhenRepairCannotHelp(string situation, TranslationWorkflowOutcome outcome, bool repairable)
    {
        var request = WorkflowScenario.CreateRequest();
        ITranslator translator = new DeterministicDraftTranslator();
        switch (situation)
        {
            case "no_repair_rounds":
                request = request with { MaxRepairRounds = 0 };
                break;
            case "manual_target_fails_check":
                request = request with
                {
                    Session = request.Session with
                    {
                        Units = request.Session.Units
                            .Select(unit => unit.UnitId == "tu_fire_pump" ? unit with { TargetText = "Pump Room", TranslationSource = "manual" } : unit)
                            .ToArray()
                    }
                };
                break;
            case "provider_down":
                translator = new FailingTranslator();
                break;
        }

        var result = await Run(request, translator);

        Assert.Equal(outcome, result.Outcome);
        Assert.Equal(0, result.RepairPasses);
        var issue = result.Issues.First(issue => issue.UnitId == "tu_fire_pump");
        Assert.Equal(repairable, issue.IsRepairable);
        Assert.Equal(situation == "manual_target_fails_check", issue.IsProtectedManual);
    }

    [Theory]
    [InlineData("missing")]
    [InlineData("extra")]
    [InlineData("blank")]
    public async Task RepairAnswerMustCoverExactlyTheRequestedUnitsWithText(string fault)
    {
        var repairer = new AnswerRepairer(request => fault switch
        {
            "missing" => new Dictionary<string, string>(),
            "extra" => new Dictionary<string, string> { ["tu_fire_pump"] = "Fire Pump Room", ["tu_site_plan"] = "Site Plan" },
            _ => new Dictionary<string, string> { ["tu_fire_pump"] = " " },
        });

        await Assert.ThrowsAsync<InvalidOperationException>(() => Run(WorkflowScenario.CreateRequest(), repairer: repairer));
    }

    [Fact]
    public async Task PrepareChecksScopeAndRoundsAndDraftKeepsUnitsOutsideTheScope()
    {
        var request = WorkflowScenario.CreateRequest();
        await Assert.ThrowsAsync<ArgumentException>(() => Run(request with { UnitIds = [] }));
        await Assert.ThrowsAsync<ArgumentException>(() => Run(request with { Session = request.Session with { Units = [] } }));
        var unknown = await Assert.ThrowsAsync<ArgumentException>(() => Run(request with { UnitIds = ["tu_site_plan", "tu_gone"] }));
        Assert.Contains("tu_gone", unknown.Message);
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => Run(request with { MaxRepairRounds = 6 }));

        var scoped = await Run(request with { UnitIds = ["tu_site_plan", "tu_site_plan"] });

        Assert.Equal(TranslationWorkflowOutcome.Passed, scoped.Outcome);
        Assert.Equal(["", "Site Plan", "Plant Room"], scoped.Session.Units.Select(unit => unit.TargetText));
    }

    private static Task<TranslationWorkflowResult> Run(
        TranslationWorkflowRequest request,
        ITranslator? translator = null,
        ITranslationRepairer? repairer = null,
        IProgress<TranslationWorkflowProgress>? progress = null)
        => new TranslationWorkflow(translator ?? new DeterministicDraftTranslator(), repairer ?? new DeterministicRepairer())
            .RunAsync(request, progress);

    private sealed class FailingTranslator : ITranslator
    {
        public string SourceLabel => "down";

        public Task<string> TranslateTextAsync(string sourceText, string targetLanguage, CancellationToken cancellationToken = default)
            => throw new HttpRequestException("connection refused");

        public Task<IReadOnlyList<string>> TranslateBatchAsync(IReadOnlyList<string> sourceTexts, string targetLanguage, CancellationToken cancellationToken = default)
            => throw new HttpRequestException("connection refused");
    }

    private sealed class AnswerRepairer(Func<TranslationRepairRequest, Dictionary<string, string>> answer) : ITranslationRepairer
    {
        public string SourceLabel => "test_repair";

        public Task<IReadOnlyDictionary<string, string>> RepairAsync(TranslationRepairRequest request, CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyDictionary<string, string>>(answer(request));
    }

    private sealed class SyncProgress(Action<TranslationWorkflowProgress> report) : IProgress<TranslationWorkflowProgress>
    {
        public void Report(TranslationWorkflowProgress value) => report(value);
    }
}
