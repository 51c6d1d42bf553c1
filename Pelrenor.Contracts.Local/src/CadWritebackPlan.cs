/*
 * Declares plain data shapes for drawings: extracted text snapshots grouped per drawing, shared 3D
 * vector and bounds types, a writeback plan request with its adoptions, and the resulting plan.
 * They hold no logic. Every string and list property starts non-null, either empty or set to a
 * fixed default, so readers need no null checks on a fresh object. The capture validator reads its
 * coordinates through CadVector3Dto and CadBounds3Dto, so changes to those two types affect both
 * extraction and recognition.
 */
using System;
using System.Collections.Generic;

namespace Pelrenor.Contracts.Local {
    public sealed class CadLayoutDocumentDto {
        public string DrawingIdentity { get; set; } = string.Empty;
        public string DrawingInstanceId { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty list, so a document with no sources serializes as an empty array
        /// rather than null.
        /// </summary>
        public List<CadSourceSnapshotDto> Sources { get; set; } = new List<CadSourceSnapshotDto>();
        public DateTimeOffset ExtractedAt { get; set; }
        public int LegacyTranslationSkippedCount { get; set; }
    }

    public sealed class CadSourceSnapshotDto {
        public string SourceId { get; set; } = string.Empty;
        public string ObjectHandle { get; set; } = string.Empty;
        public string ObjectType { get; set; } = string.Empty;
        public string Space { get; set; } = string.Empty;
        public string LayoutName { get; set; } = string.Empty;
        public string OwnerHandle { get; set; } = string.Empty;
        public string LayerName { get; set; } = string.Empty;
        public bool LayerLocked { get; set; }
        public bool LayerVisible { get; set; }
        public string RawText { get; set; } = string.Empty;
        public string NormalizedText { get; set; } = string.Empty;
        public string SourceFingerprint { get; set; } = string.Empty;
        public CadVector3Dto Anchor { get; set; } = new CadVector3Dto();
        /// <summary>
        /// Defaults to the +Z unit vector, while Anchor defaults to the origin. The capture
        /// validator likewise requires non-line normals near (0, 0, 1).
        /// </summary>
        public CadVector3Dto Normal { get; set; } = new CadVector3Dto { Z = 1 };
        public double Rotation { get; set; }
        public CadBounds3Dto Bounds { get; set; } = new CadBounds3Dto();
        /// <summary>
        /// Nullable, so an absent width stays distinct from a width of zero.
        /// </summary>
        public double? MTextWidth { get; set; }
        public CadTextStyleSnapshotDto Style { get; set; } = new CadTextStyleSnapshotDto();
        public List<CadProtectedRunDto> ProtectedRuns { get; set; } = new List<CadProtectedRunDto>();
        public DateTimeOffset ExtractedAt { get; set; }
    }

    /// <summary>
    /// Plain doubles with no range rule of their own; the validator's Number and Point checks
    /// enforce finiteness, magnitude and near-zero Z.
    /// </summary>
    public sealed class CadVector3Dto {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public sealed class CadBounds3Dto {
        /// <summary>
        /// Both corners start at the origin, so a fresh box has zero size, which the validator
        /// rejects as a window because it needs nonzero X and Y extent.
        /// </summary>
        public CadVector3Dto Min { get; set; } = new CadVector3Dto();
        public CadVector3Dto Max { get; set; } = new CadVector3Dto();
    }

    public sealed class CadTextStyleSnapshotDto {
        public string StyleName { get; set; } = string.Empty;
        public double Height { get; set; }
        public double WidthFactor { get; set; }
        public string Color { get; set; } = string.Empty;
        public string Alignment { get; set; } = string.Empty;
    }

    public sealed class CadProtectedRunDto {
        public string Token { get; set; } = string.Empty;
        public string Kind { get; set; } = string.Empty;
        public string OriginalText { get; set; } = string.Empty;
    }

    public sealed class BuildCadWritebackPlanRequestDto {
        public string ScopeId { get; set; } = string.Empty;
        /// <summary>
        /// CreatedFrom, Mode and DeliveryPolicy fall back to "selection", "clone_to_layer" and
        /// "quick" when a caller leaves them unset.
        /// </summary>
        public string CreatedFrom { get; set; } = "selection";
        public List<CadLayoutProbeSetDto> LayoutEvidence { get; set; } = new List<CadLayoutProbeSetDto>();
        public List<CadLayoutAdoptionDto> Adoptions { get; set; } = new List<CadLayoutAdoptionDto>();
        public string Mode { get; set; } = "clone_to_layer"; public string TargetLanguage { get; set; } = string.Empty;
        public string TargetLayer { get; set; } = string.Empty; public string DeliveryPolicy { get; set; } = "quick";
    }
    public sealed class CadLayoutAdoptionDto {
        public string UnitId { get; set; } = string.Empty; public string TranslationCandidateId { get; set; } = string.Empty;
        public string LayoutCandidateId { get; set; } = string.Empty; public string Source { get; set; } = string.Empty;
    }

    public sealed class CadWritebackPlanDto {
        public string OperationId { get; set; } = string.Empty; public string ScopeId { get; set; } = string.Empty;
        public string DrawingIdentity { get; set; } = string.Empty; public string DrawingInstanceId { get; set; } = string.Empty;
        /// <summary>
        /// Both revisions are 64-bit and start at 0.
        /// </summary>
        public long BaseRevision { get; set; } public long Revision { get; set; } public string Mode { get; set; } = string.Empty;
        public string TargetLanguage { get; set; } = string.Empty; public string TargetLayer { get; set; } = string.Empty;
        public string DeliveryPolicy { get; set; } = string.Empty; public DateTimeOffset CreatedAt { get; set; }
        /// <summary>
        /// PlanHash stays empty until assigned, and Items starts as an empty list.
        /// </summary>
        public string PlanHash { get; set; } = string.Empty; public List<CadWritebackPlanItemDto> Items { get; set; } = new List<CadWritebackPlanItemDto>();
    }
}
