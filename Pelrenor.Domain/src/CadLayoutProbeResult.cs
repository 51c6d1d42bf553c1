/*
 * Records the outcome of a native layout measurement probe and enforces its consistency when it is
 * built. Callers go through Create, which checks the identity strings and four fingerprints, ties
 * the success flag to the presence of measurement and fit evidence, and validates every collision
 * entry before building the record with a read-only copy of the collisions. Collision evidence
 * validates its own fields when asked, while the evaluation and decision records carry data
 * without checks.
 */
namespace Pelrenor.Domain;

public sealed record CadLayoutProbeResult
{
    /// <summary>
    /// Private so that callers build instances through Create, which validates before construction.
    /// </summary>
    private CadLayoutProbeResult(
        string probeVersion,
        string drawingInstanceId,
        string sourceFingerprint,
        string styleFingerprint,
        string geometryFingerprint,
        string candidateHash,
        bool measurementSucceeded,
        CadNativeTextMeasurement? measurement,
        CadLayoutFitEvidence? fitEvidence,
        IReadOnlyList<CadCollisionEvidence> collisions,
        DateTimeOffset measuredAt)
    {
        ProbeVersion = probeVersion;
        DrawingInstanceId = drawingInstanceId;
        SourceFingerprint = sourceFingerprint;
        StyleFingerprint = styleFingerprint;
        GeometryFingerprint = geometryFingerprint;
        CandidateHash = candidateHash;
        MeasurementSucceeded = measurementSucceeded;
        Measurement = measurement;
        FitEvidence = fitEvidence;
        Collisions = collisions;
        MeasuredAt = measuredAt;
    }

    public string ProbeVersion { get; }
    public string DrawingInstanceId { get; }
    public string SourceFingerprint { get; }
    public string StyleFingerprint { get; }
    public string GeometryFingerprint { get; }
    public string CandidateHash { get; }
    public bool MeasurementSucceeded { get; }
    public CadNativeTextMeasurement? Measurement { get; }
    public CadLayoutFitEvidence? FitEvidence { get; }
    public IReadOnlyList<CadCollisionEvidence> Collisions { get; }
    public DateTimeOffset MeasuredAt { get; }

    public static CadLayoutProbeResult Create(
        string probeVersion,
        string drawingInstanceId,
        string sourceFingerprint,
        string styleFingerprint,
        string geometryFingerprint,
        string candidateHash,
        bool measurementSucceeded,
        CadNativeTextMeasurement? measurement,
        CadLayoutFitEvidence? fitEvidence,
        IEnumerable<CadCollisionEvidence> collisions,
        DateTimeOffset measuredAt)
    {
        // Lengths are checked before trimming, so 60 characters plus 5 padding spaces (65) are
        // rejected even though the stored trimmed value would fit.
        RequireIdentity(probeVersion, 64, nameof(probeVersion));
        RequireIdentity(drawingInstanceId, 128, nameof(drawingInstanceId));
        RequireSha256(sourceFingerprint, nameof(sourceFingerprint));
        RequireSha256(styleFingerprint, nameof(styleFingerprint));
        RequireSha256(geometryFingerprint, nameof(geometryFingerprint));
        RequireSha256(candidateHash, nameof(candidateHash));
        // Together with the next check, success requires both measurement and fit evidence, and
        // failure allows neither; a failed probe carrying only fit evidence throws.
        if (measurementSucceeded && (measurement is null || fitEvidence is null))
        {
            throw new ArgumentException("Successful native measurement requires geometry and fit evidence.");
        }

        if (!measurementSucceeded && (measurement is not null || fitEvidence is not null))
        {
            throw new ArgumentException("Failed native measurement cannot contain geometry or fit evidence.");
        }

        // Only the measurement is validated here; fit evidence is accepted as given.
        measurement?.Validate();
        // A null sequence counts as empty, and copying it to an array means the input is
        // enumerated once and later changes to it do not reach the result.
        var collisionArray = (collisions ?? Array.Empty<CadCollisionEvidence>()).ToArray();
        if (collisionArray.Any(item => item is null))
        {
            throw new ArgumentException("Collision evidence cannot contain null.", nameof(collisions));
        }

        foreach (var collision in collisionArray)
        {
            collision.Validate();
            // The version comparison uses the untrimmed argument, so a correct version with
            // surrounding spaces still rejects a nonblocking collision even though the trimmed
            // value is what gets stored.
            if (!collision.Blocking
                && (probeVersion != "autocad-2026.v4"
                    || collision.Reason != "verified_recognized_source_geometry"))
            {
                throw new ArgumentException(
                    "Nonblocking recovered strokes require v4 native provenance.",
                    nameof(collisions));
            }
        }

        // The fingerprints need no trimming because the checks above have already accepted them in
        // their exact form.
        return new CadLayoutProbeResult(
            probeVersion.Trim(),
            drawingInstanceId.Trim(),
            sourceFingerprint,
            styleFingerprint,
            geometryFingerprint,
            candidateHash,
            measurementSucceeded,
            measurement,
            fitEvidence,
            new System.Collections.ObjectModel.ReadOnlyCollection<CadCollisionEvidence>(collisionArray),
            measuredAt);
    }

    private static void RequireIdentity(string value, int maximumLength, string name)
    {
        // IsNullOrWhiteSpace also covers null, so a null identity throws here rather than failing
        // later at Trim.
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximumLength)
        {
            throw new ArgumentException($"{name} is invalid.", name);
        }
    }

    private static void RequireSha256(string value, string name)
    {
        if (!TranslationUnit.IsLowerSha256(value))
        {
            throw new ArgumentException($"{name} must be lowercase SHA256.", name);
        }
    }
}

public sealed record CadCollisionEvidence(
    string ObstacleId,
    string ObstacleKind,
    bool Blocking,
    string Reason)
{
    /// <summary>
    /// Fields are checked untrimmed, with limits of 128 characters for the ID and kind and 512 for
    /// the reason; Create calls this for each collision before it checks the collision's blocking
    /// flag.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(ObstacleId) || ObstacleId.Length > 128)
        {
            throw new ArgumentException("Collision obstacle ID is invalid.", nameof(ObstacleId));
        }

        if (string.IsNullOrWhiteSpace(ObstacleKind) || ObstacleKind.Length > 128)
        {
            throw new ArgumentException("Collision obstacle kind is invalid.", nameof(ObstacleKind));
        }

        if (string.IsNullOrWhiteSpace(Reason) || Reason.Length > 512)
        {
            throw new ArgumentException("Collision reason is invalid.", nameof(Reason));
        }
    }
}

public sealed record CadLayoutCandidateEvaluation(
    string CandidateId,
    bool Accepted,
    IReadOnlyList<string> Reasons);

public sealed record CadLayoutDecision(
    CadLayoutDecisionStatus Status,
    CadLayoutCandidate? RecommendedCandidate,
    CadLayoutProbeResult? RecommendedProbe,
    IReadOnlyList<CadLayoutCandidateEvaluation> Evaluations);
