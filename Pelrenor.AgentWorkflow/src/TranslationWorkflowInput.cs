/*
 * Defines the JSON input for a workflow run and turns it into a knowledge base. Property names map
 * to snake_case keys, and languages default to "zh" and "en" with two repair rounds.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Pelrenor.Core.Sessions;
using Pelrenor.Core.Knowledge;
using Pelrenor.Core.Translation;

namespace Pelrenor.AgentWorkflow;

public sealed class TranslationWorkflowInput
{
    [JsonPropertyName("protocol_version")]
    public int ProtocolVersion { get; set; }

    [JsonPropertyName("request_id")]
    public string RequestId { get; set; } = string.Empty;

    [JsonPropertyName("session")]
    public TranslationSession? Session { get; set; }

    [JsonPropertyName("source_language")]
    public string SourceLanguage { get; set; } = "zh";

    [JsonPropertyName("target_language")]
    public string TargetLanguage { get; set; } = "en";

    [JsonPropertyName("domain")]
    public string Domain { get; set; }

    [JsonPropertyName("knowledge_base")]
    public TranslationWorkflowKnowledgePayload KnowledgeBase { get; set; }

    [JsonPropertyName("max_repair_rounds")]
    public int MaxRepairRounds { get; set; } = 2;

    [JsonPropertyName("glossary_paths")]
    public string[] GlossaryPaths { get; set; } = [];

    /// <summary>
    /// An inline knowledge_base payload wins, and glossary_paths are then never read. Otherwise a
    /// null path array counts as empty, blank paths are dropped, duplicates are removed
    /// case-insensitively so "a.csv" and "A.CSV" load once, and missing files are skipped without
    /// error.
    /// </summary>
    public TranslationKnowledgeBase LoadKnowledgeBase()
    {
        if (KnowledgeBase is not null)
        {
            return KnowledgeBase.ToKnowledgeBase();
        }

        var glossaryEntries = new List<GlossaryEntry>();
        foreach (var path in (GlossaryPaths ?? Array.Empty<string>())
                     .Where(path => !string.IsNullOrWhiteSpace(path))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!File.Exists(path))
            {
                continue;
            }

            var text = CsvGlossaryLoader.ReadAllTextWithEncodingFallback(path);
            var result = CsvGlossaryLoader.Load(text);
            glossaryEntries.AddRange(result.Entries);
        }

        // If no entries are found, the shared Empty base is returned. Otherwise the base holds
        // only the combined glossary entries, in path order, with empty translation and correction
        // memories.
        return glossaryEntries.Count == 0
            ? TranslationKnowledgeBase.Empty
            : new TranslationKnowledgeBase(
                new Glossary(glossaryEntries),
                TranslationMemory.Empty,
                CorrectionMemory.Empty);
    }
}
