/*
 * Plain data contracts for a grouping analysis. The request names a scope, explicit unit ids, a
 * source language, an auto-merge threshold and manual overrides. The result returns the groups
 * that were formed and the scored edges between units. No member holds logic, and every string and
 * list starts empty rather than null, so a freshly built object can be read and enumerated without
 * null checks.
 */
using System.Collections.Generic;

namespace Pelrenor.Contracts.Local
{
    public sealed class AnalyzeCadGroupingRequestDto
    {
        public string ScopeId { get; set; } = string.Empty;
        public string CreatedFrom { get; set; } = "selection";
        public List<string> ExplicitUnitIds { get; set; } = new();
        public string SourceLanguage { get; set; } = string.Empty;
        /// <summary>
        /// A request built without setting this carries 0.9. The result type has its own
        /// AutoMergeThreshold with no initializer, so the threshold it reports comes from whatever
        /// fills the result, not from this default.
        /// </summary>
        public double AutoMergeThreshold { get; set; } = 0.9d;
        public List<CadGroupingOverrideDto> Overrides { get; set; } = new();
    }

    public sealed class CadGroupingOverrideDto
    {
        public string OverrideId { get; set; } = string.Empty;
        public string Action { get; set; } = string.Empty;
        public List<string> UnitIds { get; set; } = new();
        public string Reason { get; set; } = string.Empty;
    }

    public sealed class AnalyzeCadGroupingResultDto
    {
        public long Revision { get; set; }
        public string AnalysisId { get; set; } = string.Empty;
        public string PolicyVersion { get; set; } = string.Empty;
        public double AutoMergeThreshold { get; set; }
        public List<CadTranslationGroupDto> Groups { get; set; } = new();
        public List<CadGroupingEdgeEvidenceDto> Edges { get; set; } = new();
    }

    public sealed class CadTranslationGroupDto
    {
        public string GroupId { get; set; } = string.Empty;
        public List<string> MemberUnitIds { get; set; } = new();
        public List<string> MemberSourceIds { get; set; } = new();
        public CadProtectedCompositionDto Composition { get; set; } = new();
        public double Confidence { get; set; }
        public bool AutoAccepted { get; set; }
        public string DecisionSource { get; set; } = string.Empty;
        /// <summary>
        /// Only these two strings in the group are nullable, so a group with no override can carry
        /// null here while its other strings default to empty.
        /// </summary>
        public string? OverrideId { get; set; }
        public string? OverrideReason { get; set; }
    }

    public sealed class CadProtectedCompositionDto
    {
        public string Text { get; set; } = string.Empty;
        public List<ComposedCadProtectedRunDto> ProtectedRuns { get; set; } = new();
        public string Fingerprint { get; set; } = string.Empty;
    }

    public sealed class ComposedCadProtectedRunDto
    {
        public string Token { get; set; } = string.Empty;
        public string SourceId { get; set; } = string.Empty;
        public string SourceToken { get; set; } = string.Empty;
        public string Kind { get; set; } = string.Empty;
        public string OriginalText { get; set; } = string.Empty;
    }

    public sealed class CadGroupingEdgeEvidenceDto
    {
        public string FromUnitId { get; set; } = string.Empty;
        public string ToUnitId { get; set; } = string.Empty;
        /// <summary>
        /// Score sits beside its own Accepted flag and Reasons, so an edge can be reported with its
        /// score whether or not it was accepted.
        /// </summary>
        public double Score { get; set; }
        public bool Accepted { get; set; }
        public List<string> Reasons { get; set; } = new();
    }
}
