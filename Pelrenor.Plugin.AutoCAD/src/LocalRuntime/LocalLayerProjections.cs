/*
 * Immutable records nest a workspace snapshot: units and history entries sit under the workspace,
 * candidates under each unit, and QA findings under each candidate.
 */
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

internal sealed record WorkspaceProjection(string WorkspaceId, long Revision, string ScopeId, long BaseRevision, string DrawingIdentity, string DrawingInstanceId, IReadOnlyList<WorkspaceUnitProjection> Units, IReadOnlyList<WorkspaceHistoryProjection> History);
internal sealed record WorkspaceUnitProjection(string UnitId, string SourceId, string SourceText, string SourceFingerprint, string ObjectHandle, string ObjectType, string CurrentCandidateId, string ReviewDecision, string ProtectionPolicy, IReadOnlyList<WorkspaceCandidateProjection> Candidates);
/// <summary>
/// Confidence is nullable, so a candidate may have no score; UnitId and SourceFingerprint repeat
/// the owning unit's values, and nothing here checks that they match.
/// </summary>
internal sealed record WorkspaceCandidateProjection(string CandidateId, string UnitId, string SourceFingerprint, string TargetText, string Source, string Intent, double? Confidence, DateTimeOffset CreatedAt, IReadOnlyList<TranslationQaFindingDto> QaFindings, string TargetLanguage);
