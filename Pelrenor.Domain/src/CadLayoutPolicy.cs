/*
 * Domain records that describe how translated text may be re-laid out in a CAD drawing, and the
 * evidence for whether it fits. CadLayoutPolicy and CadLayoutFitEvidence have private
 * constructors, so instances are built only through their Create factories. Those factories throw
 * argument exceptions on out-of-range or inconsistent input. CadNativeTextMeasurement instead
 * exposes Validate, which callers must invoke themselves. FitsAvailableRegion then decides
 * containment from the stored evidence values alone.
 */
namespace Pelrenor.Domain;

public sealed record CadLayoutPolicy
{
    public const string CurrentVersion = "cad-layout.v1";

    /// <summary>
    /// Private so that every policy passes the range checks in Create.
    /// </summary>
    private CadLayoutPolicy(
        double expandedMTextWidthScale,
        double adjustedWidthFactorScale,
        double reducedTextHeightScale)
    {
        ExpandedMTextWidthScale = expandedMTextWidthScale;
        AdjustedWidthFactorScale = adjustedWidthFactorScale;
        ReducedTextHeightScale = reducedTextHeightScale;
    }

    /// <summary>
    /// Derived from the constant rather than stored, so every instance reports the same version.
    /// </summary>
    public string Version => CurrentVersion;
    public double ExpandedMTextWidthScale { get; }
    public double AdjustedWidthFactorScale { get; }
    public double ReducedTextHeightScale { get; }

    /// <summary>
    /// Defaults are 1.25, 0.90 and 0.90. Each scale must be finite and lie in an inclusive range:
    /// 1.0 to 1.5 for the MText width, and 0.85 to 1.0 for the other two. For example, Create(1.6)
    /// throws for expandedMTextWidthScale, while Create(1.5, 0.85, 1.0) succeeds.
    /// </summary>
    public static CadLayoutPolicy Create(
        double expandedMTextWidthScale = 1.25,
        double adjustedWidthFactorScale = 0.90,
        double reducedTextHeightScale = 0.90)
    {
        // The IsFinite test is needed because NaN would pass both range comparisons, which are
        // false for NaN.
        if (!double.IsFinite(expandedMTextWidthScale) ||
            expandedMTextWidthScale < 1.0 || expandedMTextWidthScale > 1.5)
        {
            throw new ArgumentOutOfRangeException(nameof(expandedMTextWidthScale));
        }

        if (!double.IsFinite(adjustedWidthFactorScale) ||
            adjustedWidthFactorScale < 0.85 || adjustedWidthFactorScale > 1.0)
        {
            throw new ArgumentOutOfRangeException(nameof(adjustedWidthFactorScale));
        }

        if (!double.IsFinite(reducedTextHeightScale) ||
            reducedTextHeightScale < 0.85 || reducedTextHeightScale > 1.0)
        {
            throw new ArgumentOutOfRangeException(nameof(reducedTextHeightScale));
        }

        return new CadLayoutPolicy(
            expandedMTextWidthScale,
            adjustedWidthFactorScale,
            reducedTextHeightScale);
    }
}

public sealed record CadLayoutCandidate(
    string CandidateId,
    UnitId UnitId,
    CandidateId TranslationCandidateId,
    string SourceFingerprint,
    string TargetText,
    CadLayoutStrategy Strategy,
    int Priority,
    double TextHeight,
    double WidthFactor,
    double? MTextWidth,
    string PositionPolicy,
    string PolicyVersion,
    string CandidateHash);

public sealed record CadNativeTextMeasurement(
    CadBounds3 Bounds,
    int LineCount,
    double Width,
    double Height)
{
    /// <summary>
    /// Rejects a measurement with no lines, or with a NaN, infinite or negative width or height;
    /// zero width and height are accepted. Bounds are null-checked first and then checked by their
    /// own Validate.
    /// </summary>
    public void Validate()
    {
        ArgumentNullException.ThrowIfNull(Bounds);
        Bounds.Validate();
        if (LineCount <= 0 ||
            !double.IsFinite(Width) || Width < 0 ||
            !double.IsFinite(Height) || Height < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(CadNativeTextMeasurement));
        }
    }
}

public sealed record CadLayoutFitEvidence
{
    private CadLayoutFitEvidence(
        string coordinateSystem,
        CadBounds3 candidateBounds,
        string regionKind,
        CadBounds3? availableBounds,
        double clearance,
        IReadOnlyList<string> boundaryIds)
    {
        CoordinateSystem = coordinateSystem;
        CandidateBounds = candidateBounds;
        RegionKind = regionKind;
        AvailableBounds = availableBounds;
        Clearance = clearance;
        BoundaryIds = boundaryIds;
    }

    public string CoordinateSystem { get; }
    public CadBounds3 CandidateBounds { get; }
    public string RegionKind { get; }
    public CadBounds3? AvailableBounds { get; }
    public double Clearance { get; }
    public IReadOnlyList<string> BoundaryIds { get; }

    /// <summary>
    /// Compares only X and Y; Z is ignored. The owner_unbounded kind always fits, and a null
    /// AvailableBounds gives false. Otherwise the candidate must lie inside the available bounds
    /// inset by Clearance on every side. Example: with available X from 0 to 10 and clearance 1, a
    /// candidate spanning X 1 to 9 fits, but one reaching 9.1 does not.
    /// </summary>
    public bool FitsAvailableRegion
    {
        get
        {
            if (RegionKind == "owner_unbounded")
            {
                return true;
            }

            if (AvailableBounds is null)
            {
                return false;
            }

            // The 1e-8 slack keeps edges that match the inset boundary up to rounding error from
            // failing the check.
            return CandidateBounds.Min.X >= AvailableBounds.Min.X + Clearance - 1e-8 &&
                   CandidateBounds.Max.X <= AvailableBounds.Max.X - Clearance + 1e-8 &&
                   CandidateBounds.Min.Y >= AvailableBounds.Min.Y + Clearance - 1e-8 &&
                   CandidateBounds.Max.Y <= AvailableBounds.Max.Y - Clearance + 1e-8;
        }
    }

    public static CadLayoutFitEvidence Create(
        string coordinateSystem,
        CadBounds3 candidateBounds,
        string regionKind,
        CadBounds3? availableBounds,
        double clearance,
        IEnumerable<string> boundaryIds)
    {
        // Only "source_text_local.v1" is accepted, compared ordinally, so a different casing
        // throws.
        if (!string.Equals(coordinateSystem, "source_text_local.v1", StringComparison.Ordinal))
        {
            throw new ArgumentException("CAD layout coordinate system is unsupported.", nameof(coordinateSystem));
        }

        ArgumentNullException.ThrowIfNull(candidateBounds);
        candidateBounds.Validate();
        if (!double.IsFinite(clearance) || clearance < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(clearance));
        }

        // A null ID sequence is treated as empty. IDs must be non-blank, at most 128 characters
        // long, and unique ignoring case, so "A" together with "a" throws.
        var ids = (boundaryIds ?? Array.Empty<string>()).ToArray();
        if (ids.Any(static value => string.IsNullOrWhiteSpace(value) || value.Length > 128) ||
            ids.Distinct(StringComparer.OrdinalIgnoreCase).Count() != ids.Length)
        {
            throw new ArgumentException("CAD layout boundary IDs are invalid.", nameof(boundaryIds));
        }

        if (string.Equals(regionKind, "owner_unbounded", StringComparison.Ordinal))
        {
            // Unbounded evidence may carry no hard region: it needs null available bounds, zero
            // clearance and no boundary IDs.
            if (availableBounds is not null || clearance != 0d || ids.Length != 0)
            {
                throw new ArgumentException("Unbounded owner evidence cannot contain a hard region.");
            }
        }
        else if (string.Equals(regionKind, "enclosing_rectangular_cell", StringComparison.Ordinal))
        {
            ArgumentNullException.ThrowIfNull(availableBounds);
            availableBounds.Validate();
            // A rectangular cell needs available bounds and between one and four boundary IDs.
            if (ids.Length is < 1 or > 4)
            {
                throw new ArgumentException("Rectangular cell evidence requires one to four boundary IDs.");
            }
        }
        else if (string.Equals(regionKind, "autocad_table_cell", StringComparison.Ordinal))
        {
            ArgumentNullException.ThrowIfNull(availableBounds);
            availableBounds.Validate();
            // A table cell needs available bounds and exactly one boundary ID.
            if (ids.Length != 1)
            {
                throw new ArgumentException("AutoCAD Table cell evidence requires exactly one boundary ID.");
            }
        }
        else
        {
            throw new ArgumentException("CAD available region kind is unsupported.", nameof(regionKind));
        }

        // Wraps the array copied from the input, so later changes to the caller's sequence do not
        // reach the evidence.
        return new CadLayoutFitEvidence(
            coordinateSystem,
            candidateBounds,
            regionKind,
            availableBounds,
            clearance,
            new System.Collections.ObjectModel.ReadOnlyCollection<string>(ids));
    }
}
