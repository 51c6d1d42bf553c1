using Microsoft.Extensions.AI;
using Serilog;
using System.Collections.Concurrent;
using Pelrenor.Core.Knowledge;
using Pelrenor.Core.Translation;

namespace Pelrenor.AgentWorkflow;

/// <summary>
/// Fixed translator for tests: maps two known strings and echoes any other text unchanged, so
/// results never depend on a remote service.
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
        // Glossary, languages and domain are ignored; output equals the plain batch path.
        return Task.FromResult<IReadOnlyList<string>>(sourceTexts.Select(Translate).ToArray());
    }

    private static string Translate(string sourceText)
    {
        // Exact ordinal match only; any extra whitespace or variant falls through to the echo.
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

public interface ITranslationRepairer
{
    string SourceLabel { get; }

    Task<IReadOnlyDictionary<string, string>> RepairAsync(
        TranslationRepairRequest request,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Fixed repairer for tests: returns one entry per item, fixing only the fire pump text and keeping
/// every other current target.
/// </summary>
internal sealed class DeterministicRepairer : ITranslationRepairer
{
    public string SourceLabel => "agent_workflow_repair";

    public Task<IReadOnlyDictionary<string, string>> RepairAsync(
        TranslationRepairRequest request,
        CancellationToken cancellationToken = default)
    {
        // ToDictionary throws on duplicate unit ids, so each request must list a unit at most
        // once.
        return Task.FromResult<IReadOnlyDictionary<string, string>>(request.Items.ToDictionary(
            item => item.UnitId,
            item => item.SourceText == "消防泵房" ? "Fire Pump Room" : item.CurrentTargetText,
            StringComparer.Ordinal));
    }
}
