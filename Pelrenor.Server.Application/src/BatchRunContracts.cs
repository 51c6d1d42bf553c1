/*
 * Records handed back by the batch run service: a response mirroring a stored run, a create result
 * that adds whether a matching run already existed plus any warnings, and a field and reason pair
 * for one failed validation check.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Reflection;
using Pelrenor.Server.Domain;

namespace Pelrenor.Server.Application;

[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record BatchRunResponse(
    string RunId,
    string RequestId,
    string TenantId,
    string ProjectId,
    string Status,
    string SourceLanguage,
    string TargetLanguage,
    string InputDwg,
    string OutputDwg,
    string ReviewHtml,
    IReadOnlyList<string> Reports,
    IReadOnlyDictionary<string, string> Logs,
    WritebackSummary Writeback,
    AcceptanceSummary Acceptance,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ManifestGeneratedAt);

/// <summary>
/// AlreadyExists is true when the idempotency key matched a stored run; Warnings is then empty.
/// </summary>
public sealed record CreateBatchRunResult(
    BatchRunResponse Response,
    bool AlreadyExists,
    IReadOnlyList<string> Warnings);

[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record ValidationFailure(string Field, string Reason);
