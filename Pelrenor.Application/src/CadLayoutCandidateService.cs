/*
 * Immutable records carry layout candidates, each set tying one translation unit and candidate to
 * its CAD source snapshot.
 */
using Pelrenor.Domain;

namespace Pelrenor.Application;

public sealed record CadLayoutCandidateSet(TranslationUnit Unit, TranslationCandidate TranslationCandidate, CadSourceSnapshot Source, IReadOnlyList<CadLayoutCandidate> Candidates);

/// <summary>
/// Groups candidate sets under one workspace revision, drawing identity, drawing instance and
/// policy version.
/// </summary>
public sealed record BuildCadLayoutCandidatesResult(WorkspaceRevision Revision, string DrawingIdentity, string DrawingInstanceId, string PolicyVersion, IReadOnlyList<CadLayoutCandidateSet> Items);
