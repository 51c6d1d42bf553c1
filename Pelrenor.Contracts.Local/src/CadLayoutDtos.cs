/*
 * Data contracts for a two-step layout flow. One request turns chosen translation candidates into
 * per-unit sets of layout candidates. A second request submits probe measurements for those
 * candidates and gets back one decision per unit. Candidates and probe results each carry a
 * CandidateHash, and decisions repeat the unit, translation candidate, probe version and three
 * fingerprints sent with the probes. The only behavior is CadLayoutProbeVersionValues.IsSupported,
 * which accepts exactly two probe-version strings.
 */
using System;
using System.Collections.Generic;

namespace Pelrenor.Contracts.Local
{
    public sealed class BuildCadLayoutCandidatesRequestDto
    {
        public string ScopeId { get; set; } = string.Empty;
        /// <summary>
        /// This uses the same "selection" default as the other request types in this namespace, so
        /// an unset origin reads the same in each of them.
        /// </summary>
        public string CreatedFrom { get; set; } = "selection";
        public List<CadLayoutTranslationSelectionDto> Selections { get; set; } = new();
    }

    public sealed class CadLayoutTranslationSelectionDto
    {
        public string UnitId { get; set; } = string.Empty;
        public string TranslationCandidateId { get; set; } = string.Empty;
    }

    public sealed class BuildCadLayoutCandidatesResultDto
    {
        public long Revision { get; set; }
        public string DrawingIdentity { get; set; } = string.Empty;
        public string DrawingInstanceId { get; set; } = string.Empty;
        public string PolicyVersion { get; set; } = string.Empty;
        public List<CadLayoutCandidateSetDto> Items { get; set; } = new();
    }

    public sealed class CadLayoutCandidateSetDto
    {
        public string UnitId { get; set; } = string.Empty;
        public string TranslationCandidateId { get; set; } = string.Empty;
        public string SourceId { get; set; } = string.Empty;
        public string SourceHandle { get; set; } = string.Empty;
        public string SourceObjectType { get; set; } = string.Empty;
        public string SourceFingerprint { get; set; } = string.Empty;
        public List<CadProtectedRunDto> ProtectedRuns { get; set; } = new();
        public List<CadLayoutCandidateDto> Candidates { get; set; } = new();
    }

    public sealed class CadLayoutCandidateDto
    {
        public string CandidateId { get; set; } = string.Empty;
        public string UnitId { get; set; } = string.Empty;
        public string TranslationCandidateId { get; set; } = string.Empty;
        public string SourceFingerprint { get; set; } = string.Empty;
        public string TargetText { get; set; } = string.Empty;
        public string Strategy { get; set; } = string.Empty;
        /// <summary>
        /// Priority is a plain int with no range enforced in this type.
        /// </summary>
        public int Priority { get; set; }
        public double TextHeight { get; set; }
        public double WidthFactor { get; set; }
        /// <summary>
        /// This is nullable, unlike TextHeight and WidthFactor, so a candidate can state no MText
        /// width at all instead of a width of zero.
        /// </summary>
        public double? MTextWidth { get; set; }
        public string PositionPolicy { get; set; } = string.Empty;
        public string PolicyVersion { get; set; } = string.Empty;
        public string CandidateHash { get; set; } = string.Empty;
    }

    public sealed class EvaluateCadLayoutRequestDto
    {
        public string ScopeId { get; set; } = string.Empty;
        public string CreatedFrom { get; set; } = "selection";
        public List<CadLayoutProbeSetDto> Items { get; set; } = new();
    }

    public sealed class CadLayoutProbeSetDto
    {
        public string UnitId { get; set; } = string.Empty;
        public string TranslationCandidateId { get; set; } = string.Empty;
        public string ProbeVersion { get; set; } = string.Empty;
        public string DrawingInstanceId { get; set; } = string.Empty;
        public string SourceFingerprint { get; set; } = string.Empty;
        public string StyleFingerprint { get; set; } = string.Empty;
        public string GeometryFingerprint { get; set; } = string.Empty;
        public List<CadLayoutProbeResultDto> Probes { get; set; } = new();
    }

    public sealed class CadLayoutProbeResultDto
    {
        public string CandidateHash { get; set; } = string.Empty;
        /// <summary>
        /// MeasurementSucceeded is separate from Measurement and FitEvidence, which are both
        /// nullable. A probe can therefore be reported with those two left null while its
        /// collisions and timestamp are still carried.
        /// </summary>
        public bool MeasurementSucceeded { get; set; }
        public CadNativeTextMeasurementDto? Measurement { get; set; }
        public CadLayoutFitEvidenceDto? FitEvidence { get; set; }
        public List<CadCollisionEvidenceDto> Collisions { get; set; } = new();
        public DateTimeOffset MeasuredAt { get; set; }
    }

    public sealed class CadNativeTextMeasurementDto
    {
        public int LineCount { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public CadBounds3Dto Bounds { get; set; } = new();
    }

    public sealed class CadLayoutFitEvidenceDto
    {
        public string CoordinateSystem { get; set; } = string.Empty;
        public CadBounds3Dto CandidateBounds { get; set; } = new();
        /// <summary>
        /// Only the available bounds are optional. Because of its initializer, CandidateBounds
        /// always starts with an instance.
        /// </summary>
        public CadBounds3Dto? AvailableBounds { get; set; }
        public string RegionKind { get; set; } = string.Empty;
        public double Clearance { get; set; }
        public List<string> BoundaryIds { get; set; } = new();
    }

    public sealed class CadCollisionEvidenceDto
    {
        public string ObstacleId { get; set; } = string.Empty;
        public string ObstacleKind { get; set; } = string.Empty;
        public bool Blocking { get; set; }
        public string Reason { get; set; } = string.Empty;
    }

    public sealed class EvaluateCadLayoutResultDto
    {
        public long Revision { get; set; }
        public string DrawingIdentity { get; set; } = string.Empty;
        public string DrawingInstanceId { get; set; } = string.Empty;
        public List<CadLayoutDecisionDto> Items { get; set; } = new();
    }

    public sealed class CadLayoutDecisionDto
    {
        public string UnitId { get; set; } = string.Empty;
        public string TranslationCandidateId { get; set; } = string.Empty;
        public string ProbeVersion { get; set; } = string.Empty;
        public string SourceFingerprint { get; set; } = string.Empty;
        public string StyleFingerprint { get; set; } = string.Empty;
        public string GeometryFingerprint { get; set; } = string.Empty;
        /// <summary>
        /// Status is free text, and no set of values is defined in these contracts.
        /// </summary>
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// This is nullable, so a decision can exist without naming a recommended candidate.
        /// Nothing in this type ties a non-null value to an entry in Candidates.
        /// </summary>
        public string? RecommendedCandidateId { get; set; }
        public List<CadLayoutCandidateDto> Candidates { get; set; } = new();
        public List<CadLayoutProbeResultDto> Probes { get; set; } = new();
        /// <summary>
        /// Each evaluation records one candidate id with an accept flag and its reasons. Nothing
        /// here requires one evaluation per entry in Candidates.
        /// </summary>
        public List<CadLayoutCandidateEvaluationDto> Evaluations { get; set; } = new();
    }

    public sealed class CadLayoutCandidateEvaluationDto
    {
        public string CandidateId { get; set; } = string.Empty;
        public bool Accepted { get; set; }
        public List<string> Reasons { get; set; } = new();
    }

    public static class CadLayoutProbeVersionValues
    {
        public const string AutoCad2026V3 = "autocad-2026.v3";
        public const string AutoCad2026V4 = "autocad-2026.v4";

        /// <summary>
        /// String == is an ordinal, case-sensitive comparison, so only the two exact constants
        /// pass. A value that differs only in letter case returns false, and null returns false
        /// rather than throwing.
        /// </summary>
        public static bool IsSupported(string value) =>
            value == AutoCad2026V3 || value == AutoCad2026V4;
    }
}
