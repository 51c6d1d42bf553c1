/*
 * Captures CAD text objects as immutable snapshots and groups them into a drawing document. Each
 * type is built only through its static Create factory, which validates every argument, trims
 * identifier strings and copies sequences into read-only collections. Callers build each
 * CadSourceSnapshot first, then pass the finished snapshots to CadLayoutDocument.Create, which
 * checks them as a set.
 */
using System.Collections.ObjectModel;

namespace Pelrenor.Domain;

public sealed class CadSourceSnapshot
{
    /// <summary>
    /// Stores values without checks; only Create calls it, so every instance has passed Create's
    /// validation.
    /// </summary>
    private CadSourceSnapshot(
        SourceId id,
        string objectHandle,
        string objectType,
        string space,
        string layoutName,
        string ownerHandle,
        string layerName,
        bool layerLocked,
        bool layerVisible,
        string rawText,
        string normalizedText,
        string sourceFingerprint,
        CadVector3 anchor,
        double rotation,
        CadVector3 normal,
        CadBounds3 bounds,
        CadTextStyleSnapshot style,
        double? mTextWidth,
        IReadOnlyList<CadProtectedRun> protectedRuns,
        DateTimeOffset extractedAt)
    {
        Id = id;
        ObjectHandle = objectHandle;
        ObjectType = objectType;
        Space = space;
        LayoutName = layoutName;
        OwnerHandle = ownerHandle;
        LayerName = layerName;
        LayerLocked = layerLocked;
        LayerVisible = layerVisible;
        RawText = rawText;
        NormalizedText = normalizedText;
        SourceFingerprint = sourceFingerprint;
        Anchor = anchor;
        Rotation = rotation;
        Normal = normal;
        Bounds = bounds;
        Style = style;
        MTextWidth = mTextWidth;
        ProtectedRuns = protectedRuns;
        ExtractedAt = extractedAt;
    }

    public SourceId Id { get; }

    public string ObjectHandle { get; }

    public string ObjectType { get; }

    public string Space { get; }

    public string LayoutName { get; }

    public string OwnerHandle { get; }

    public string LayerName { get; }

    public bool LayerLocked { get; }

    public bool LayerVisible { get; }

    public string RawText { get; }

    public string NormalizedText { get; }

    public string SourceFingerprint { get; }

    public CadVector3 Anchor { get; }

    public double Rotation { get; }

    public CadVector3 Normal { get; }

    public CadBounds3 Bounds { get; }

    public CadTextStyleSnapshot Style { get; }

    public double? MTextWidth { get; }

    /// <summary>
    /// Wraps a fresh array copied inside Create, so the caller's original sequence cannot change
    /// this list afterwards.
    /// </summary>
    public IReadOnlyList<CadProtectedRun> ProtectedRuns { get; }

    public DateTimeOffset ExtractedAt { get; }

    public static CadSourceSnapshot Create(
        SourceId id,
        string objectHandle,
        string objectType,
        string space,
        string layoutName,
        string ownerHandle,
        string layerName,
        bool layerLocked,
        bool layerVisible,
        string rawText,
        string normalizedText,
        string sourceFingerprint,
        CadVector3 anchor,
        double rotation,
        CadVector3 normal,
        CadBounds3 bounds,
        CadTextStyleSnapshot style,
        double? mTextWidth,
        IEnumerable<CadProtectedRun> protectedRuns,
        DateTimeOffset extractedAt)
    {
        // Length is measured before trimming, so surrounding whitespace counts toward each limit;
        // null, whitespace-only and embedded NUL characters are rejected.
        RequireText(objectHandle, 32, nameof(objectHandle));
        RequireText(objectType, 128, nameof(objectType));
        RequireText(space, 32, nameof(space));
        RequireText(layoutName, 256, nameof(layoutName));
        // Unlike the other identifiers, the owner handle may be empty or whitespace; only null or
        // more than 128 characters fails, and whitespace trims to an empty string.
        if (ownerHandle is null || ownerHandle.Length > 128)
        {
            throw new ArgumentException("CAD owner handle is invalid.", nameof(ownerHandle));
        }
        RequireText(layerName, 256, nameof(layerName));
        // Raw and normalized text are stored untrimmed, so leading and trailing whitespace is kept
        // exactly as given.
        if (string.IsNullOrWhiteSpace(rawText) || rawText.Length > 100_000 || rawText.IndexOf('\0') >= 0)
        {
            throw new ArgumentException("CAD raw text is invalid.", nameof(rawText));
        }
        if (string.IsNullOrWhiteSpace(normalizedText) || normalizedText.Length > 100_000 || normalizedText.IndexOf('\0') >= 0)
        {
            throw new ArgumentException("CAD normalized text is invalid.", nameof(normalizedText));
        }
        // The fingerprint is stored trimmed, after it passes this check.
        if (!TranslationUnit.IsLowerSha256(sourceFingerprint))
        {
            throw new ArgumentException("CAD source fingerprint must be lowercase SHA256.", nameof(sourceFingerprint));
        }
        // These null checks run before the Validate calls, so a null argument raises
        // ArgumentNullException rather than failing inside Validate.
        ArgumentNullException.ThrowIfNull(anchor);
        ArgumentNullException.ThrowIfNull(normal);
        ArgumentNullException.ThrowIfNull(bounds);
        ArgumentNullException.ThrowIfNull(style);
        anchor.Validate("anchor");
        normal.Validate("normal");
        bounds.Validate();
        style.Validate();
        if (!double.IsFinite(rotation)) throw new ArgumentOutOfRangeException(nameof(rotation));
        // Null means no width is set; zero, negative and infinite widths are rejected, and NaN
        // fails because NaN <= 0 is false but IsFinite(NaN) is false.
        if (mTextWidth.HasValue && (mTextWidth <= 0 || !double.IsFinite(mTextWidth.Value)))
        {
            throw new ArgumentOutOfRangeException(nameof(mTextWidth));
        }

        // A null sequence counts as no runs; ToArray enumerates the input once, so later checks
        // and the stored list all see the same items.
        var runs = (protectedRuns ?? Array.Empty<CadProtectedRun>()).ToArray();
        // The null test comes first and || short-circuits, so Token is never read from a null run;
        // tokens are compared ordinally, so "A" and "a" count as distinct, and every token must
        // occur in normalizedText.
        if (runs.Any(static run => run is null)
            || runs.Select(static run => run.Token).Distinct(StringComparer.Ordinal).Count() != runs.Length
            || runs.Any(run => normalizedText.IndexOf(run.Token, StringComparison.Ordinal) < 0))
        {
            throw new ArgumentException(
                "CAD protected runs must be unique and present in normalized text.",
                nameof(protectedRuns));
        }

        return new CadSourceSnapshot(
            id,
            objectHandle.Trim(),
            objectType.Trim(),
            space.Trim(),
            layoutName.Trim(),
            ownerHandle.Trim(),
            layerName.Trim(),
            layerLocked,
            layerVisible,
            rawText,
            normalizedText,
            sourceFingerprint.Trim(),
            anchor,
            rotation,
            normal,
            bounds,
            style,
            mTextWidth,
            new ReadOnlyCollection<CadProtectedRun>(runs),
            extractedAt);
    }

    /// <summary>
    /// Shared check for required identifier strings: null, whitespace-only, longer than maxLength,
    /// or containing a NUL character throws ArgumentException naming the parameter.
    /// </summary>
    private static void RequireText(string? value, int maxLength, string name)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > maxLength || value.IndexOf('\0') >= 0)
        {
            throw new ArgumentException($"{name} is invalid.", name);
        }
    }
}

/// <summary>
/// One drawing's extracted text sources, along with a count of legacy translations that were
/// skipped.
/// </summary>
public sealed class CadLayoutDocument
{
    private CadLayoutDocument(
        string drawingIdentity,
        string drawingInstanceId,
        IReadOnlyList<CadSourceSnapshot> sources,
        int legacyTranslationSkippedCount,
        DateTimeOffset extractedAt)
    {
        DrawingIdentity = drawingIdentity;
        DrawingInstanceId = drawingInstanceId;
        Sources = sources;
        LegacyTranslationSkippedCount = legacyTranslationSkippedCount;
        ExtractedAt = extractedAt;
    }

    public string DrawingIdentity { get; }

    public string DrawingInstanceId { get; }

    public IReadOnlyList<CadSourceSnapshot> Sources { get; }

    public int LegacyTranslationSkippedCount { get; }

    public DateTimeOffset ExtractedAt { get; }

    public static CadLayoutDocument Create(
        string drawingIdentity,
        string drawingInstanceId,
        IEnumerable<CadSourceSnapshot> sources,
        int legacyTranslationSkippedCount,
        DateTimeOffset extractedAt)
    {
        // Both identifiers are length-checked before trimming and must contain non-whitespace
        // text.
        if (string.IsNullOrWhiteSpace(drawingIdentity) || drawingIdentity.Length > 256)
        {
            throw new ArgumentException("Drawing identity is invalid.", nameof(drawingIdentity));
        }
        if (string.IsNullOrWhiteSpace(drawingInstanceId) || drawingInstanceId.Length > 128)
        {
            throw new ArgumentException("Drawing instance ID is invalid.", nameof(drawingInstanceId));
        }
        ArgumentNullException.ThrowIfNull(sources);
        // Zero is allowed; only a negative count is rejected.
        if (legacyTranslationSkippedCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(legacyTranslationSkippedCount));
        }
        var values = sources.ToArray();
        // IDs are compared with SourceId's default equality, and handles case-insensitively, so
        // handles "1A" and "1a" in the same document are rejected as duplicates.
        if (values.Any(static source => source is null)
            || values.Select(static source => source.Id).Distinct().Count() != values.Length
            || values.Select(static source => source.ObjectHandle)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count() != values.Length)
        {
            throw new ArgumentException("CAD sources must have unique IDs and handles.", nameof(sources));
        }
        // Sources keep their input order inside the read-only wrapper.
        return new CadLayoutDocument(
            drawingIdentity.Trim(),
            drawingInstanceId.Trim(),
            new ReadOnlyCollection<CadSourceSnapshot>(values),
            legacyTranslationSkippedCount,
            extractedAt);
    }
}
