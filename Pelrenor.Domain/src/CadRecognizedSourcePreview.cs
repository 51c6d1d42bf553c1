/*
 * Builds a tamper-evident preview record from a native measurement of a recognized-source plan.
 * Create checks the identifiers, runs ValidateMeasurement against the plan, enforces the
 * display-kind rules, then stamps the record with its own digest. ValidateMeasurement ties every
 * fingerprint in the measurement back to the plan. It then requires a clean rollback, an unchanged
 * entity count, and rows in exactly the plan's order with well-formed collisions. GeometryHash
 * canonicalizes the measurement, and ComputeHash folds that geometry digest together with the
 * preview's identity and time fields. Every failed check throws ArgumentException.
 */
using System.Globalization;
using System.Security.Cryptography;

namespace Pelrenor.Domain;

public sealed record CadRecognizedSourcePreview(
    string Id,
    string DocumentId,
    string OperationId,
    string ClientInstanceId,
    string PlanId,
    string PlanSha256,
    long DocumentRevision,
    long ReviewRevision,
    CadRecognizedSourceMeasurement Measurement,
    string GeometrySha256,
    string DisplayKind,
    string? DisplaySessionId,
    DateTimeOffset? DisplayedAt,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    string PreviewSha256)
{
    /// <summary>
    /// The measurement's Schema must equal this value, and GeometryHash feeds it in first.
    /// </summary>
    public const string NativeSchema = "pelrenor-recognized-source-native-probe.v1";
    public static CadRecognizedSourcePreview Create(
        CadRecognizedSourcePlan plan,
        string id,
        string operationId,
        string clientInstanceId,
        CadRecognizedSourceMeasurement measured,
        string displayKind,
        string? displaySessionId,
        DateTimeOffset? displayedAt,
        DateTimeOffset now)
    {
        // Each identifier must be non-blank, at most 200 characters, and free of control
        // characters.
        IdValue(id); IdValue(operationId); IdValue(clientInstanceId);
        ValidateMeasurement(plan, measured, now);
        if (displayKind == "rollback_only" && (displaySessionId != null || displayedAt.HasValue)) throw new ArgumentException("Rollback evidence cannot report a display session.");
        // The "N" format requires the session id to be exactly 32 hex digits with no hyphens. The
        // display time must fall between the measurement time and five seconds past now.
        if (displayKind == "autocad_transient" && (!Guid.TryParseExact(displaySessionId, "N", out _) || displayedAt is null || displayedAt < measured.MeasuredAt || displayedAt > now.AddSeconds(5))) throw new ArgumentException("Display identity or time is invalid.");
        // This check runs after the two kind-specific rules, so an unknown kind only fails here.
        if (displayKind is not ("rollback_only" or "autocad_transient")) throw new ArgumentException("Unknown preview display kind.");
        // The preview expires ten minutes after creation. The empty digest is a placeholder:
        // ComputeHash never reads PreviewSha256, so filling it afterwards does not change the
        // hash.
        var p = new CadRecognizedSourcePreview(id, plan.DocumentId, operationId, clientInstanceId, plan.Id, plan.PlanSha256, plan.DocumentRevision, plan.ReviewRevision, measured, GeometryHash(measured), displayKind, displaySessionId, displayedAt, now, now.AddMinutes(10), "");
        return p with { PreviewSha256 = ComputeHash(p) };
    }
    public static void ValidateMeasurement(CadRecognizedSourcePlan plan, CadRecognizedSourceMeasurement m, DateTimeOffset now)
    {
        // The plan's own digest is recomputed first, so a plan altered after hashing is rejected.
        // The entity count before rollback must lie in 1..20000.
        if (plan.PlanSha256 != CadRecognizedSourcePlan.ComputeHash(plan) || m.Schema != NativeSchema || m.PlanId != plan.Id || m.PlanSha256 != plan.PlanSha256 || m.DrawingInstanceId != plan.DrawingInstanceId || m.ActivationEpoch != plan.ActivationEpoch || m.SourceFingerprint != plan.SourceFingerprint || m.StyleFingerprint != plan.Style.Fingerprint || !m.RollbackClean || m.EntityCountBefore is < 1 or > 20000) throw new ArgumentException("Native preview fingerprints or fail-closed evidence are invalid.");
        // The measurement must be at most two minutes old and at most five seconds ahead. Row
        // LineIds must match the plan's in the same order, so plan rows A,B measured as B,A fail.
        if (m.EntityCountAfter != m.EntityCountBefore || m.MeasuredAt == default || m.MeasuredAt > now.AddSeconds(5) || m.MeasuredAt < now.AddMinutes(-2) || m.Rows == null || !m.Rows.Select(r => r.LineId).SequenceEqual(plan.Rows.Select(r => r.LineId))) throw new ArgumentException("Native measurement does not cover the current complete plan.");
        // Each digest must be exactly 64 lowercase hex characters.
        Sha(m.ToolSha256); Sha(m.ContextSha256);
        // Counts are summed as long so a large total cannot overflow int before the budget check.
        if (m.Rows.Sum(r => (long)r.Collisions.Count) > 20000) throw new ArgumentException("Native collision budget exceeded.");
        foreach (var row in m.Rows)
        {
            Bounds(row.Bounds);
            // Single throws if the plan holds more than one row with this LineId.
            var members = plan.Rows.Single(r => r.LineId == row.LineId).Members.Select(x => x.Handle).ToHashSet(StringComparer.Ordinal);
            if (row.Collisions.Select(x => x.Handle).Distinct(StringComparer.Ordinal).Count() != row.Collisions.Count) throw new ArgumentException("Duplicate collision identity.");
            foreach (var c in row.Collisions)
            {
                IdValue(c.Handle); IdValue(c.ObjectType);
                // A non-blocking collision is allowed only for a handle that belongs to this row's
                // plan line and carries the explicit membership reason.
                if (!c.Blocking) { if (!members.Contains(c.Handle) || c.Reason != "explicit_current_line_member") throw new ArgumentException("A collision was exempted without current line membership."); }
                else if (c.Reason is not ("visible_bounds_unavailable" or "visible_bounds_overlap" or "planned_rows_overlap")) throw new ArgumentException("Unknown blocking collision reason.");
            }
        }
        // Every pair of rows is compared. Touching edges count as overlap, so rows spanning x
        // 0..10 and 10..20 with shared y overlap. Each row must then list the other's LineId as a
        // blocking planned_rows_overlap collision.
        for (var i = 0; i < m.Rows.Count; i++) for (var j = i + 1; j < m.Rows.Count; j++) if (Overlap(m.Rows[i].Bounds, m.Rows[j].Bounds) && (!m.Rows[i].Collisions.Any(x => x.Blocking && x.Handle == m.Rows[j].LineId && x.Reason == "planned_rows_overlap") || !m.Rows[j].Collisions.Any(x => x.Blocking && x.Handle == m.Rows[i].LineId && x.Reason == "planned_rows_overlap"))) throw new ArgumentException("Planned-row collision was omitted.");
    }
    public static string GeometryHash(CadRecognizedSourceMeasurement m)
    {
        var c = new SourcePreviewCanonical();
        c.Add(NativeSchema); foreach (var s in new[] { m.PlanId, m.PlanSha256, m.DrawingInstanceId, m.SourceFingerprint, m.StyleFingerprint, m.ToolSha256, m.ContextSha256 }) c.Add(s);
        c.Integer(m.ActivationEpoch); c.Integer(m.EntityCountBefore); c.Integer(m.EntityCountAfter); c.Add(m.RollbackClean.ToString()); c.Integer(m.Rows.Count);
        foreach (var row in m.Rows)
        {
            c.Add(row.LineId); c.Point(row.Bounds.Min); c.Point(row.Bounds.Max); c.Integer(row.Collisions.Count);
            // Collisions are hashed in ordinal handle order, so their reported order does not
            // change the digest, while row order does.
            foreach (var x in row.Collisions.OrderBy(x => x.Handle, StringComparer.Ordinal)) { c.Add(x.Handle); c.Add(x.ObjectType); c.Add(x.Blocking.ToString()); c.Add(x.Reason); }
        }
        return c.Hash();
    }
    public static string ComputeHash(CadRecognizedSourcePreview p)
    {
        // A separate domain label keeps preview digests distinct from geometry digests.
        var c = new SourcePreviewCanonical(); c.Add("pelrenor-recognized-source-preview.v1");
        foreach (var s in new[] { p.Id, p.DocumentId, p.OperationId, p.ClientInstanceId, p.PlanId, p.PlanSha256, GeometryHash(p.Measurement), p.DisplayKind, p.DisplaySessionId ?? "" }) c.Add(s);
        // DisplayedAt is hashed as a UTC round-trip string, or as an empty string when absent.
        c.Integer(p.DocumentRevision); c.Integer(p.ReviewRevision); c.Time(p.Measurement.MeasuredAt); c.Add(p.DisplayedAt?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) ?? ""); c.Time(p.CreatedAt); c.Time(p.ExpiresAt);
        return c.Hash();
    }
    internal static void IdValue(string s) { if (string.IsNullOrWhiteSpace(s) || s.Length > 200 || s.Any(char.IsControl)) throw new ArgumentException("Preview identity is invalid."); }
    internal static void Sha(string s) { if (s.Length != 64 || s.Any(c => !(c is >= '0' and <= '9' or >= 'a' and <= 'f'))) throw new ArgumentException("Preview digest is invalid."); }
    /// <summary>
    /// Max must exceed Min strictly on X and Y, so zero-width boxes are rejected. Both Z values
    /// must be within 1e-8 of zero.
    /// </summary>
    private static void Bounds(CadBounds3 b) { if (new[] { b.Min.X, b.Min.Y, b.Min.Z, b.Max.X, b.Max.Y, b.Max.Z }.Any(x => !double.IsFinite(x) || Math.Abs(x) > 1_000_000_000_000) || b.Max.X <= b.Min.X || b.Max.Y <= b.Min.Y || Math.Abs(b.Min.Z) > 1e-8 || Math.Abs(b.Max.Z) > 1e-8) throw new ArgumentException("Native text bounds are invalid."); }
    /// <summary>
    /// Only X and Y are compared; Z is ignored.
    /// </summary>
    private static bool Overlap(CadBounds3 a, CadBounds3 b) => a.Max.X >= b.Min.X && a.Min.X <= b.Max.X && a.Max.Y >= b.Min.Y && a.Min.Y <= b.Max.Y;
}
