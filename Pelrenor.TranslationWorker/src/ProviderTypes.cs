/*
 * Records carry a batch of translation units, with languages, domain, intent and knowledge text,
 * to a provider. The result comes back as per-unit translations, or as a failure holding a
 * category, a retry flag and an optional HTTP status. Each result also reports elapsed time,
 * prompt and response character counts, and optional token usage and request count.
 */
using System;
using System.Collections.Generic;
using Pelrenor.Contracts.TranslationWorker;

namespace Pelrenor.TranslationWorker;

internal sealed record ProviderBatchRequest(
    string SourceLanguage,
    string TargetLanguage,
    string Domain,
    string Intent,
    IReadOnlyList<WorkerTranslationUnitDto> Units,
    string KnowledgeText);

internal sealed record ProviderTranslation(
    string UnitId,
    string TargetText,
    double? Confidence = null);

internal sealed record ProviderFailure(
    string Category,
    bool Retryable,
    int? HttpStatus = null);

internal sealed record ProviderBatchResult(
    IReadOnlyList<ProviderTranslation> Translations,
    ProviderFailure? Failure,
    long ElapsedMs,
    int PromptCharacters,
    int ResponseCharacters,
    ProviderTokenUsage? TokenUsage = null,
    int? RequestCount = null)
{
    /// <summary>
    /// Builds a result whose translations list is empty rather than null, so callers can iterate it
    /// unchecked; character counts default to zero.
    /// </summary>
    internal static ProviderBatchResult Failed(
        ProviderFailure failure,
        long elapsedMs,
        int promptCharacters = 0,
        int responseCharacters = 0,
        ProviderTokenUsage? tokenUsage = null,
        int? requestCount = null) =>
        new(
            Array.Empty<ProviderTranslation>(),
            failure,
            elapsedMs,
            promptCharacters,
            responseCharacters,
            tokenUsage,
            requestCount);
}
