/*
 * Plain data shapes for a translation worker's output: a result combines an outcome, per-unit
 * candidate translations with confidence and QA findings, an optional provider failure and run
 * metrics, while a dedicated exception carries an error code and a retry flag.
 */
using System;
using System.Collections.Generic;
using Pelrenor.Domain;

namespace Pelrenor.Application;

/// <summary>
/// Code and Retryable are fixed at construction, so callers can decide whether to retry without
/// parsing the message.
/// </summary>
public sealed class TranslationWorkerException(string code, string message, bool retryable, Exception? innerException = null) : Exception(message, innerException)
{
    public string Code { get; } = code;
    public bool Retryable { get; } = retryable;
}

public sealed record TranslationWorkerCandidate(
    UnitId UnitId,
    string SourceFingerprint,
    string TargetText,
    string Source,
    double? Confidence,
    IReadOnlyList<TranslationWorkerQaFinding> QaFindings);

public sealed record TranslationWorkerProviderFailure(
    string Category,
    bool Retryable,
    int? HttpStatus);

/// <summary>
/// Token counts, actual model and request count are optional and stay null unless supplied.
/// </summary>
public sealed record TranslationWorkerMetrics(
    long TotalElapsedMs,
    long ProviderElapsedMs,
    int InputUnitCount,
    int OutputUnitCount,
    int PromptCharacters,
    int ResponseCharacters,
    long? PromptTokens = null,
    long? CompletionTokens = null,
    long? CacheHitTokens = null,
    long? CacheMissTokens = null,
    long? ReasoningTokens = null,
    string? ActualModel = null,
    int? ProviderRequestCount = null)
{
    /// <summary>
    /// Shared instance with all six required counters at zero and every optional field null.
    /// </summary>
    public static TranslationWorkerMetrics Empty { get; } = new(0, 0, 0, 0, 0, 0);
}

public sealed record TranslationWorkerResult(
    TranslationWorkerOutcome Outcome,
    IReadOnlyList<TranslationWorkerCandidate> Candidates,
    TranslationWorkerProviderFailure? ProviderFailure,
    TranslationWorkerMetrics Metrics);
