namespace Pelrenor.Domain;

/// <summary>Immutable group of one or more TW CAD translation units.</summary>
public sealed record CadTranslationGroup(
    string GroupId,
    IReadOnlyList<UnitId> MemberUnitIds,
    IReadOnlyList<SourceId> MemberSourceIds,
    CadProtectedComposition Composition,
    double Confidence,
    CadGroupingDecisionSource DecisionSource,
    bool AutoAccepted,
    string? OverrideId,
    string? OverrideReason);

/// <summary>Complete auditable grouping snapshot for one TW CAD workspace revision.</summary>
public sealed record CadGroupingAnalysis(
    string AnalysisId,
    WorkspaceRevision WorkspaceRevision,
    string PolicyVersion,
    double AutoMergeThreshold,
    IReadOnlyList<CadTranslationGroup> Groups,
    IReadOnlyList<CadGroupingEdgeEvidence> Edges);
