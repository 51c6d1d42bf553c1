/*
 * Immutable record bundling one translation job: operation id, language pair, domain, intent,
 * deadline, the units to translate and the knowledge snapshot they share.
 */
using Pelrenor.Domain;

namespace Pelrenor.Application;

public sealed record TranslationWorkerRequest(
    OperationId OperationId,
    string SourceLanguage,
    string TargetLanguage,
    string Domain,
    string Intent,
    DateTimeOffset DeadlineUtc,
    IReadOnlyList<TranslationWorkerUnit> Units,
    TranslationWorkerKnowledgeSnapshot KnowledgeSnapshot);
