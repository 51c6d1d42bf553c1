/*
 * Builds a fixed sample request for running the workflow without real input. It has three units,
 * one glossary entry in the "mep" domain and options with translation memory off. The options
 * allow a single remote attempt with no retry delay, and the request allows at most two repair
 * rounds.
 */
using Pelrenor.Core.Documents;
using Pelrenor.Core.Knowledge;
using Pelrenor.Core.Sessions;
using Pelrenor.Core.Translation;

namespace Pelrenor.AgentWorkflow;

public static class WorkflowScenario
{
    public static TranslationWorkflowRequest CreateRequest(
        string sourceLanguage = "zh",
        string targetLanguage = "en")
    {
        // The first two source strings are exactly the ones DeterministicDraftTranslator maps. The
        // third unit already has a target and is tagged "manual".
        var units = new[]
        {
            CreateUnit("tu_fire_pump", "消防泵房"),
            CreateUnit("tu_site_plan", "总平面图"),
            CreateUnit("tu_manual", "设备机房", "Plant Room", "manual")
        };

        var session = new TranslationSession(
            "tw_agent_workflow_sample",
            new DrawingSnapshot(
                "agent-workflow-sample.dwg",
                "sample",
                "sample",
                "Model"),
            units,
            DateTimeOffset.Parse("2026-08-02T00:00:00Z"));

        var knowledge = new TranslationKnowledgeBase(
            new Glossary([
                new GlossaryEntry("消防泵", "Fire Pump", sourceLanguage, targetLanguage, "mep", Priority: 100)
            ]),
            TranslationMemory.Empty,
            CorrectionMemory.Empty);

        return new TranslationWorkflowRequest(
            session,
            knowledge,
            new TranslationOptions(
                sourceLanguage,
                targetLanguage,
                UseTranslationMemory: false)
            {
                Domain = "mep",
                MaxRemoteAttempts = 1,
                RetryDelayMilliseconds = 0
            })
        {
            MaxRepairRounds = 2
        };
    }

    /// <summary>
    /// An empty or whitespace target gives a Pending unit with no source tag. Any other target
    /// gives a Translated unit that is then passed through
    /// TranslationResultSafety.MarkTargetCurrent.
    /// </summary>
    private static TranslationUnit CreateUnit(
        string unitId,
        string sourceText,
        string targetText = "",
        string translationSource = "")
    {
        // The entity id is the unit id with an "ent_" prefix, and the source text fills both of
        // the entity's text arguments.
        var entity = new CadTextEntity(
            "ent_" + unitId,
            unitId,
            "MText",
            "model",
            "Model",
            new LayerSnapshot("TEXT", "#FFFFFF", false, true),
            new AnchorSnapshot(0, 0, 0, 0, [0, 0, 1]),
            new BoundingBoxSnapshot(0, 0, 0, 10, 10, 0),
            new TextStyleSnapshot("SimSun", 2.5, 1.0, "#FFFFFF", "left"),
            sourceText,
            sourceText,
            []);
        // The source text is passed twice, as source and normalized text, so the sample units
        // carry no separate normalization.
        var unit = new TranslationUnit(
            unitId,
            entity,
            sourceText,
            sourceText,
            targetText,
            string.IsNullOrWhiteSpace(targetText)
                ? TranslationUnitStatus.Pending
                : TranslationUnitStatus.Translated,
            [])
        {
            TranslationSource = translationSource
        };
        return string.IsNullOrWhiteSpace(targetText)
            ? unit
            : TranslationResultSafety.MarkTargetCurrent(unit);
    }
}
