/*
 * Declares private record shapes that the partial SqliteLocalStore uses for translation records:
 * timing and size metrics with optional token counts, the text around a unit, and QA findings.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Pelrenor.Application;
using Pelrenor.Domain;

namespace Pelrenor.Infrastructure.LocalStore;

public sealed partial class SqliteLocalStore : IWorkspaceStore, IOperationLedger
{
    private sealed partial record StoredMetrics(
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
        int? ProviderRequestCount = null);
    /// <summary>
    /// Holds the text of the units before and after a unit; both strings are non-nullable.
    /// </summary>
    private sealed record StoredUnitContext(string PreviousText, string NextText);
    /// <summary>
    /// Severity is a plain string rather than an enum, so any value is accepted.
    /// </summary>
    private sealed record StoredQaFinding(string Code, string Severity, string Message);
}
