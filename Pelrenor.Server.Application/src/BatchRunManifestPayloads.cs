/*
 * Immutable positional records carry a request to create a batch run: identifiers plus a nested
 * manifest, whose writeback counts and acceptance flags are their own records. Record equality
 * compares every member, but the list and dictionary compare by reference.
 */
using System.Collections.Generic;

namespace Pelrenor.Server.Application;

public sealed record CreateBatchRunRequest(
    string RequestId,
    string TenantId,
    string ProjectId,
    BatchRunManifestPayload Manifest);

/// <summary>
/// Status and GeneratedAt are plain strings, and nothing here parses or checks them.
/// </summary>
public sealed record BatchRunManifestPayload(
    string Status,
    string GeneratedAt,
    string SourceLanguage,
    string TargetLanguage,
    string InputDwg,
    string OutputDwg,
    string ReviewHtml,
    IReadOnlyList<string> Reports,
    IReadOnlyDictionary<string, string> Logs,
    WritebackSummaryPayload Writeback,
    AcceptanceSummaryPayload Acceptance);

public sealed record WritebackSummaryPayload(
    int Written,
    int Failed);

public sealed record AcceptanceSummaryPayload(
    bool L0BusinessFlow,
    bool L1CleanProcess,
    bool L2PersistedDwg);
