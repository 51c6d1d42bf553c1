/*
 * Immutable record for one workspace history entry: its operation, unit, scope, base and result
 * revisions, action, decision and creation time.
 */
using System;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

internal sealed record WorkspaceHistoryProjection(
    string OperationId,
    string UnitId,
    string ScopeId,
    long BaseRevision,
    string Action,
    string CandidateId,
    bool Manual,
    string Decision,
    string Reason,
    string Protection,
    long ResultRevision,
    DateTimeOffset CreatedAt);
