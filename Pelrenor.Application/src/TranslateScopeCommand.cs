/*
 * Carries the inputs for translating a scope: a required target language, a source language that
 * defaults to "auto", and optional per-unit limits on length ratio and line count relative to a
 * reference candidate.
 */
using System.Collections.Generic;
using Pelrenor.Domain;

namespace Pelrenor.Application;

public sealed record TranslateScopeCommand(
    OperationId OperationId,
    OperationScope Scope,
    string TargetLanguage,
    string SourceLanguage = "auto",
    string Domain = "general",
    string Intent = "translate",
    System.DateTimeOffset? DeadlineUtc = null,
    TranslationWorkerKnowledgeSnapshot? KnowledgeSnapshot = null,
    IReadOnlyList<TranslationShorteningRequest>? ShorteningConstraints = null);

public sealed record TranslationShorteningRequest(
    UnitId UnitId,
    CandidateId ReferenceCandidateId,
    double MaxLengthRatio,
    int MaxLineCount);
