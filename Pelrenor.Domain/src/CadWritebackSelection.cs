/*
 * Records describing a CAD writeback: which layout candidate and probe were chosen for a unit, and
 * the measured text parameters with fingerprints.
 */
namespace Pelrenor.Domain;

public sealed record CadWritebackSelection(
    UnitId UnitId,
    CandidateId CandidateId,
    CadLayoutCandidate LayoutCandidate,
    CadLayoutProbeResult LayoutProbe,
    CadLayoutAdoptionSource AdoptionSource);

/// <summary>
/// Holds the adopted layout's sizing, policy and probe versions, and its fit evidence.
/// </summary>
public sealed record CadWritebackLayout(
    string CandidateId,
    string CandidateHash,
    CadLayoutAdoptionSource AdoptionSource,
    CadLayoutStrategy Strategy,
    int Priority,
    double TextHeight,
    double WidthFactor,
    double? MTextWidth,
    string PositionPolicy,
    string PolicyVersion,
    string ProbeVersion,
    string StyleFingerprint,
    string GeometryFingerprint,
    CadNativeTextMeasurement Measurement,
    CadLayoutFitEvidence FitEvidence,
    DateTimeOffset MeasuredAt);
