/*
 * Tests the core rules beneath the sidecar: saving and loading sessions as JSON, the QA rule
 * runner, knowledge-first translation with a failing remote translator, and which units a
 * writeback plan lets through. `Unit` builds a translation unit over one fixed MText entity on
 * layer A-ANNO with a 10 by 3 bounding box. `Session` wraps the units in a drawing snapshot.
 * Findings and statuses set through these helpers are the inputs each test then checks.
 */
using Pelrenor.Core.Documents;
using Pelrenor.Core.Knowledge;
using Pelrenor.Core.Qa;
using Pelrenor.Core.Sessions;
using Pelrenor.Core.Translation;
using Pelrenor.Core.Writeback;

namespace Pelrenor.Sidecar.Tests;

public sealed class CoreRulesTests
{
    private static TranslationUnit Unit(string id, string source, string target, TranslationUnitStatus status = TranslationUnitStatus.Draft,
        PlaceholderToken[]? placeholders = null, params QaFinding[] findings)
    {
        // The entity's handle is the unit id upper-cased, and its raw and plain text are both the
        // source.
        var entity = new CadTextEntity("ent_" + id, id.ToUpperInvariant(), "MText", "model", "Model",
            new LayerSnapshot("A-ANNO", "BYLAYER", false, true), new AnchorSnapshot(1, 2, 0, 0, [0, 0, 1]),
            new BoundingBoxSnapshot(0, 0, 0, 10, 3, 0), new TextStyleSnapshot("SimSun", 2.5, 1, "BYLAYER", "TopLeft"),
            source, source, placeholders ?? []);
        var unit = new TranslationUnit(id, entity, source, source, target, status, findings);
        return string.IsNullOrEmpty(target) ? unit : TranslationResultSafety.MarkTargetCurrent(unit);
    }

    private static TranslationSession Session(params TranslationUnit[] units)
        => new("tw_rules", new DrawingSnapshot("a.dwg", "hash", "autocad", "Model"), units, DateTimeOffset.Parse("2026-01-02T03:04:05Z"));

    [Fact]
    public async Task SessionJsonStore_round_trips_a_session_and_rejects_unsafe_or_mismatched_ids()
    {
        // A fresh GUID folder keeps runs from seeing each other's files.
        var root = Path.Combine(Path.GetTempPath(), "pelrenor-sidecar-tests", Guid.NewGuid().ToString("N"));
        var store = new SessionJsonStore(root);
        var session = Session(
            Unit("tu_1", "一层{{P1}}", "[mock] 一层{{P1}}", TranslationUnitStatus.Drafted, [new PlaceholderToken("mtext_paragraph", "\\P", "{{P1}}")],
                new QaFinding("layout.overflow_risk", "medium", "long")) with { Confidence = 0.5, TranslationSource = "mock" })
            with { TargetLanguage = "en", WritebackVersion = 2, Revision = 3 };

        await store.SaveAsync(session);
        var loaded = await store.LoadAsync("tw_rules");

        Assert.Equal((session.TargetLanguage, session.WritebackVersion, session.Revision, session.ExtractedAt),
            (loaded.TargetLanguage, loaded.WritebackVersion, loaded.Revision, loaded.ExtractedAt));
        var unit = Assert.Single(loaded.Units);
        Assert.Equal(TranslationUnitStatus.Draft, unit.Status);
        Assert.Equal((0.5, "mock", session.Units[0].TargetSourceFingerprint), (unit.Confidence, unit.TranslationSource, unit.TargetSourceFingerprint));
        Assert.Equal(session.Units[0].QaFindings, unit.QaFindings);
        Assert.Equal(session.Units[0].SourceEntity.Placeholders, unit.SourceEntity.Placeholders);
        Assert.Equal(session.Units[0].SourceEntity.Layer, unit.SourceEntity.Layer);
        Assert.Contains("\"status\": \"draft\"", File.ReadAllText(store.GetSessionPath("tw_rules")));

        // A save with an already-cancelled token throws and leaves the stored revision 3
        // untouched.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => store.SaveAsync(session with { Revision = 4 }, new CancellationToken(true)));
        Assert.Equal(3, (await store.LoadAsync("tw_rules")).Revision);

        // A file copied under another id is rejected on load, because the id inside it does not
        // match the one requested.
        File.Copy(store.GetSessionPath("tw_rules"), store.GetSessionPath("tw_copy"));
        await Assert.ThrowsAsync<InvalidDataException>(() => store.LoadAsync("tw_copy"));
        // Ids that would escape the store root are refused.
        Assert.Throws<ArgumentException>(() => store.GetSessionPath("../tw_rules"));
        Directory.Delete(root, true);
    }

    [Fact]
    public void Qa_runner_flags_each_rule_and_replaces_only_its_own_findings()
    {
        var token = new PlaceholderToken("mtext_paragraph", "\\P", "{{P1}}");
        var token2 = new PlaceholderToken("mtext_font", "{\\fArial;", "{{P2}}");
        // "机房" has two targets and so produces glossary.conflict. The DN100 entry is marked
        // DoNotTranslate and must appear verbatim in the target.
        var glossary = new Glossary([
            new GlossaryEntry("消防泵", "Fire Pump", "zh", "en", "", 100),
            new GlossaryEntry("机房", "Plant Room", "zh", "en", "", 50),
            new GlossaryEntry("机房", "Machine Room", "zh", "en", "", 40),
            new GlossaryEntry("DN100", "DN100", "zh", "en", "", 100, DoNotTranslate: true)
        ]);
        var session = Session(
            Unit("empty", "门", ""),
            Unit("missing", "一层{{P1}}二层", "Floor 1 Floor 2", placeholders: [token]),
            Unit("duplicate", "一层{{P1}}", "Floor{{P1}}{{P1}}", placeholders: [token]),
            Unit("order", "{{P1}}一{{P2}}", "{{P2}}One{{P1}}", placeholders: [token, token2]),
            Unit("terms", "消防泵 DN100 机房", "Pump DN 100 Plant Room"),
            Unit("overflow", "门", "Emergency exit door", findings: [new QaFinding("translator.timeout", "blocker", "t"), new QaFinding("translation.empty", "blocker", "old")]),
            Unit("ok", "消防泵房", "Fire Pump Room"));

        var runner = new TranslationQaRunner();
        // Running validation a second time must not duplicate findings: each rule replaces only
        // the findings it owns.
        var checkedSession = runner.Validate(runner.Validate(session, new TranslationKnowledgeBase(glossary, TranslationMemory.Empty, CorrectionMemory.Empty), "zh-CN", "en-US"),
            new TranslationKnowledgeBase(glossary, TranslationMemory.Empty, CorrectionMemory.Empty), "zh", "en");
        var codes = checkedSession.Units.ToDictionary(unit => unit.UnitId, unit => unit.QaFindings.Select(finding => finding.Code).Order().ToArray());

        Assert.Equal(["translation.empty"], codes["empty"]);
        // The target drops {{P1}}.
        Assert.Equal(["placeholder.missing"], codes["missing"]);
        // The target repeats {{P1}}.
        Assert.Equal(["placeholder.duplicate"], codes["duplicate"]);
        // Both tokens are present but in swapped order.
        Assert.Equal(["placeholder.order"], codes["order"]);
        // "Pump" lacks the glossary target, and "DN 100" breaks the do-not-translate term.
        Assert.Equal(["glossary.conflict", "terminology.do_not_translate_missing", "terminology.target_missing"], codes["terms"]);
        // A 19-character target for a one-character source in a 10-wide box risks overflow. The
        // foreign translator.timeout finding is kept, while the stale translation.empty is removed
        // because the target is now set.
        Assert.Equal(["layout.overflow_risk", "translator.timeout"], codes["overflow"]);
        Assert.Empty(codes["ok"]);
        // `Units[1]` is "missing", and a missing placeholder is a blocker.
        Assert.Equal("blocker", checkedSession.Units[1].QaFindings.Single().Severity);
    }

    /// <summary>
    /// Counts batch calls and fails each one with HTTP 401, so the test can see whether the failure
    /// is retried.
    /// </summary>
    private sealed class RejectingTranslator : ITranslator
    {
        public int Calls;
        public string SourceLabel => "deepseek";
        public Task<string> TranslateTextAsync(string sourceText, string targetLanguage, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<string>> TranslateBatchAsync(IReadOnlyList<string> sourceTexts, string targetLanguage, CancellationToken cancellationToken = default)
        {
            Calls++;
            throw new HttpRequestException("401", null, System.Net.HttpStatusCode.Unauthorized);
        }
    }

    [Fact]
    public async Task Glossary_translator_uses_knowledge_first_and_marks_failed_batches()
    {
        var knowledge = new TranslationKnowledgeBase(
            new Glossary([new GlossaryEntry("消防泵房", "Fire Pump Room", "zh", "en", "", 100)]),
            new TranslationMemory([new TranslationMemoryEntry("总平面图", "Site Plan", "zh", "en")]),
            new CorrectionMemory([new CorrectionMemoryEntry("门", "Door", "", "")]));
        var inner = new RejectingTranslator();
        var session = Session(Unit("g", "消防泵房", ""), Unit("tm", "总平面图", ""), Unit("c", "门", ""), Unit("remote", "窗", ""));

        // A zero retry delay keeps any retry from slowing the test.
        var result = await new GlossaryTranslator(inner).TranslateAsync(session, knowledge, new TranslationOptions("zh-CN", "en-US") { RetryDelayMilliseconds = 0 });

        // The first three units are resolved by glossary, translation memory and correction memory
        // without a remote call. Only "remote" reaches the inner translator and is left with an
        // empty target tagged with its label.
        Assert.Equal(["Fire Pump Room:glossary", "Site Plan:tm", "Door:correction", ":deepseek"], result.Units.Select(unit => $"{unit.TargetText}:{unit.TranslationSource}"));
        Assert.Equal([TranslationUnitStatus.Draft, TranslationUnitStatus.Draft, TranslationUnitStatus.Draft, TranslationUnitStatus.Failed], result.Units.Select(unit => unit.Status));
        // A 401 is classified as translator.auth_failed with blocker severity.
        Assert.Equal(("translator.auth_failed", "blocker"), (result.Units[3].QaFindings.Single().Code, result.Units[3].QaFindings.Single().Severity));
        // One call shows the auth failure is not retried.
        Assert.Equal(1, inner.Calls);
        Assert.False(TranslationResultSafety.NeedsAutomaticTranslation(result.Units[0]));
        Assert.True(TranslationResultSafety.NeedsAutomaticTranslation(result.Units[3]));
    }

    [Fact]
    public void Writeback_plan_blocks_unsafe_units_by_profile_and_skips_written_ones()
    {
        // The target is fingerprinted against the old source and the source then changes, so the
        // fingerprint no longer matches and the unit reads as stale.
        var stale = Unit("stale", "旧原文", "Old") with { SourceText = "新原文" };
        var session = Session(
            Unit("ok", "门", "Door"),
            Unit("empty", "窗", ""),
            Unit("failed", "墙", "Wall", TranslationUnitStatus.Failed),
            stale,
            Unit("high", "柱", "Column", findings: new QaFinding("terminology.target_missing", "high", "t")),
            Unit("blocker", "梁", "Beam", findings: new QaFinding("translator.timeout", "blocker", "t")),
            Unit("written", "板", "Slab", TranslationUnitStatus.Written));

        var builder = new WritebackPlanBuilder();
        // The standard profile consolidates onto a layer derived from the target language: en-US
        // gives PELRENOR_TRANSLATION_EN. High findings pass, and the written unit appears neither
        // in operations nor in blocked units.
        var standard = builder.Build(session, "en-US", "clone_to_layer", consolidateTargetLayer: true);
        // Strict also blocks the high finding. The unknown mode falls back to clone_to_layer, and
        // the MText layer setting overrides the default layer.
        var strict = builder.Build(session, "en", "bogus_mode", false, WritebackValidationProfile.Strict,
            layerSettings: new WritebackLayerSettings { MText = "TRANSLATED" });
        // Safety-only lets the blocker finding through. replace_source keeps the entity's own
        // layer and reports consolidation off, even though true was requested.
        var quick = builder.Build(session, "en", "replace_source", true, WritebackValidationProfile.QuickTranslationSafetyOnly);

        Assert.Equal(["ok", "high"], standard.Operations.Select(operation => operation.UnitId));
        Assert.All(standard.Operations, operation => Assert.Equal("PELRENOR_TRANSLATION_EN", operation.TargetLayer));
        Assert.Equal(
            ["empty:translation.empty", "failed:unit.failed", "stale:target.stale", "blocker:translator.timeout"],
            standard.BlockedUnits.SelectMany(unit => unit.Reasons.Select(reason => $"{unit.UnitId}:{reason}")));
        Assert.Equal(["ok"], strict.Operations.Select(operation => operation.UnitId));
        Assert.Equal(("clone_to_layer", "TRANSLATED"), (strict.Operations[0].WritebackMode, strict.Operations[0].TargetLayer));
        Assert.Contains(strict.BlockedUnits, unit => unit.UnitId == "high");
        Assert.Equal(["ok", "high", "blocker"], quick.Operations.Select(operation => operation.UnitId));
        Assert.Equal(("A-ANNO", false), (quick.Operations[0].TargetLayer, quick.ConsolidateTargetLayer));
    }
}
