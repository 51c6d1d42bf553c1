/*
 * Declares private records nested in the local store that describe a review operation: a header,
 * its per-unit items, and a protected run's token and kind.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Pelrenor.Application;
using Pelrenor.Domain;

namespace Pelrenor.Infrastructure.LocalStore;

public sealed partial class SqliteLocalStore : IWorkspaceStore, IOperationLedger
{
    /// <summary>
    /// Holds both the base revision the scope started from and the result revision after the
    /// action, with separate scope-creation and applied timestamps.
    /// </summary>
    private sealed record StoredReviewOperationHeader(
        OperationId OperationId,
        WorkspaceId WorkspaceId,
        ScopeId ScopeId,
        WorkspaceRevision BaseRevision,
        ScopeOrigin CreatedFrom,
        DateTimeOffset ScopeCreatedAt,
        ReviewAction Action,
        DateTimeOffset AppliedAt,
        WorkspaceRevision ResultRevision);

    /// <summary>
    /// Candidate id, manual candidate, decision and protection are all nullable; only the reason is
    /// required.
    /// </summary>
    private sealed record StoredReviewOperationItem(
        UnitId UnitId,
        CandidateId? CandidateId,
        TranslationCandidate? ManualCandidate,
        ReviewDecision? Decision,
        string Reason,
        ProtectionPolicy? Protection);

    private sealed partial record StoredProtectedRun(string Token, string Kind);
}
