using Pelrenor.Core.Documents;
using Pelrenor.Core.Knowledge;
using Pelrenor.Core.Sessions;
using Pelrenor.Core.Translation;
using Pelrenor.Stubs.ProviderServer;
using Xunit;

namespace Pelrenor.AgentWorkflow.Tests;

/// <summary>
/// Core's process client starts the built workflow program as the plug-in does; the chat model is
/// the provider stand-in on a free 127.0.0.1 port, named by a pelrenor.p1.json that TW_CONFIG
/// points to.
/// </summary>
public sealed class AgentWorkflowProcessTests
{
    [Fact]
    public async Task ProcessClientDraftsValidatesAndRepairsThroughTheWorkflowProgram()
    {
        using var server = ProviderStandIn.OnFreePort("sk-test");
        var configPath = Path.Combine(Path.GetTempPath(), $"pelrenor-agent-{Guid.NewGuid():N}.json");
        void Configure(string key) => File.WriteAllText(configPath,
            $$$"""{"translation":{"translator":"deepseek","endpoint":"{{{server.Origin}}}chat/completions","api_key":"{{{key}}}","model":"deepseek-chat"}}""");
        Configure("sk-test");
        Environment.SetEnvironmentVariable("TW_CONFIG", configPath);
        var knowledge = new TranslationKnowledgeBase(
            new Glossary([
                new GlossaryEntry("消防泵", "Fire Pump", "zh", "en", "", 100),
                new GlossaryEntry("总平面图", "Site Plan", "zh", "en", "", 100),
                new GlossaryEntry("DN100", "DN100", "zh", "en", "", 100, DoNotTranslate: true)
            ]),
            TranslationMemory.Empty,
            CorrectionMemory.Empty);
        TranslationSession Session(params TranslationUnit[] units)
            => new("tw_test", new DrawingSnapshot("a.dwg", "hash", "AutoCAD", "Model"), units, DateTimeOffset.UnixEpoch);
        var session = Session(
            Unit("u1", "消防泵房"),
            Unit("u2", "总平面图"),
            Unit("u3", "给水管DN100"),
            Unit("u4", "楼层 ⟨F1⟩\n标高", "⟨F1⟩"),
            Unit("u5", "设备机房") with { TargetText = "Plant Room", TranslationSource = "manual" });
        var options = new TranslationOptions("zh", "en") { Domain = "mep" };
        var reports = new List<TranslationProgress>();
        var progress = new SyncProgress(reports.Add);

        using var client = new AgentWorkflowProcessClient(AgentWorkflowProcessClient.ResolveDefaultExecutablePath(AppContext.BaseDirectory));
        var service = new TranslationWorkflowService(client);
        try
        {
            var result = await service.TranslateAsync(session, knowledge, options, progress);

            Assert.Equal(
                [
                    ("[en] 房泵防消", "agent_workflow_repair"),
                    ("Site Plan", "glossary"),
                    ("[en] 管水给DN100", "agent_workflow_repair"),
                    ("[en] 层楼 ⟨F1⟩\n[en] 高标", "deepseek"),
                    ("Plant Room", "manual")
                ],
                result.Units.Select(unit => (unit.TargetText, unit.TranslationSource)));
            // The stand-in ignores the glossary, so the term stays missing after both repair rounds.
            Assert.Equal("terminology.target_missing", Assert.Single(result.Units.SelectMany(unit => unit.QaFindings)).Code);
            Assert.Equal(new TranslationProgress(5, 5, "completed"), reports[^1]);

            // The same worker answers the next requests: an empty unit list, then a refused key.
            var empty = await Assert.ThrowsAsync<InvalidOperationException>(() => service.TranslateAsync(Session(), knowledge, options));
            Assert.StartsWith("翻译范围不能为空。", empty.Message);

            Configure("sk-wrong");
            var refused = await service.TranslateAsync(session, knowledge, options);
            Assert.Equal(
                [TranslationUnitStatus.Failed, TranslationUnitStatus.Draft, TranslationUnitStatus.Failed, TranslationUnitStatus.Failed, TranslationUnitStatus.Pending],
                refused.Units.Select(unit => unit.Status));
            Assert.Contains(refused.Units[0].QaFindings, finding => finding.Code == "translator.auth_failed" && finding.Severity == "blocker");
        }
        finally
        {
            Environment.SetEnvironmentVariable("TW_CONFIG", null);
            File.Delete(configPath);
        }
    }

    internal static TranslationUnit Unit(string id, string text, params string[] tokens)
        => new(
            id,
            new CadTextEntity(
                "ent_" + id, id, "MText", "model", "Model",
                new LayerSnapshot("TEXT", "#FFFFFF", false, true),
                new AnchorSnapshot(0, 0, 0, 0, [0, 0, 1]),
                new BoundingBoxSnapshot(0, 0, 0, 10, 10, 0),
                new TextStyleSnapshot("SimSun", 2.5, 1.0, "#FFFFFF", "left"),
                text,
                text,
                tokens.Select(token => new PlaceholderToken("mtext_format", "{", token)).ToArray()),
            text,
            text,
            string.Empty,
            TranslationUnitStatus.Pending,
            []);

    private sealed class SyncProgress(Action<TranslationProgress> report) : IProgress<TranslationProgress>
    {
        public void Report(TranslationProgress value) => report(value);
    }
}
