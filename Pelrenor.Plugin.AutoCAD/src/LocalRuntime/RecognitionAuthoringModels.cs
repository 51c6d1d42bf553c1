/*
 * Turns a validated CAD recognition capture into pixel-space preview paths, tracks which capture
 * is on screen and whether it is saved and located in the drawing, and summarises review progress
 * per recognized line. Build fits the capture window to a fixed-width canvas with Y flipped, and
 * tessellates each member through one shared point counter. RecognitionInputState keeps its own
 * serialized copy of the capture; Saved checks a server status against a hash of that copy, so
 * Captured or Loaded must come first. RecognitionReviewProgress pairs review lines with member
 * assignments, keeping only assignments still consistent with their line, and flags members
 * claimed by several lines.
 */
using System.Security.Cryptography;
using System.Text;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

internal static class RecognitionGeometryPreview
{
    /// <summary>
    /// Counted across all paths of one preview inside ToPixel; going past it aborts the whole
    /// preview rather than returning a shortened one.
    /// </summary>
    private const int PointLimit = 200000;

    public static RecognitionPreviewFigure Build(CadRecognitionCaptureDto capture, int width = 2600, int padding = 32)
    {
        CadRecognitionCaptureValidation.Validate(capture);
        // Width must stay within 256..8192 and padding within 0..128, and the padding on both
        // sides must leave some drawable width.
        if (width < 256 || width > 8192 || padding < 0 || padding > 128 || width <= padding * 2)
            throw new ArgumentException("Preview dimensions are invalid.");
        // One scale serves both axes, so the aspect ratio is kept and height follows from width:
        // width 2600, padding 32 and a window 1000 by 500 give scale 2.536 and height 500·2.536+64
        // = 1332.
        var scale = (width - 2d * padding) /
                    (capture.Window.Max.X - capture.Window.Min.X);
        var height = (capture.Window.Max.Y - capture.Window.Min.Y) *
                     scale + 2 * padding;
        // A zero-width window gives an infinite scale and an inverted one a negative scale; a
        // tall, narrow window is stopped by the 16384 height cap.
        if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0 ||
            double.IsNaN(height) || double.IsInfinity(height) || height > 16384)
            throw new ArgumentException("预览尺寸超出范围，请选择较短区域。");
        var paths = new List<RecognitionPreviewPath>();
        var count = 0;
        // Shifts by the window minimum and measures Y down from Max.Y, because pixel rows grow
        // downward while drawing Y grows upward.
        RecognitionPreviewPoint ToPixel(double x, double y)
        {
            if (++count > PointLimit)
                throw new ArgumentException("预览点数超过上限，请缩小选区；原采集不被截断。");
            return new((x - capture.Window.Min.X) * scale + padding,
                (capture.Window.Max.Y - y) * scale + padding);
        }
        foreach (var member in capture.Members)
        {
            var geo = member.Geometry;
            if (geo.Kind is "line" or "polyline" or "polyline2d")
            {
                var points = Polyline(geo.Vertices, geo.Closed, scale, ToPixel);
                paths.Add(new(points, geo.Closed, false, member.MemberId));
            }
            else if (geo.Kind == "hatch")
            {
                // Loops with fewer than two vertices are skipped; the rest are drawn closed and
                // are the only paths that set the third constructor flag.
                foreach (var outline in geo.HatchLoops.Where(x => x.Vertices.Count >= 2))
                    paths.Add(new(Polyline(outline.Vertices, true,
                        scale, ToPixel), true, true, member.MemberId));
            }
            else if (geo.Kind is "circle" or "arc")
            {
                // An arc running through zero is wrapped: start 350°, end 10° gives −340°, plus a
                // full turn = 20°.
                var sweep = geo.Kind == "circle"
                    ? Math.Tau
                    : geo.EndAngle - geo.StartAngle;
                if (sweep < 0) sweep += Math.Tau;
                var points = Arc(geo.Center.X, geo.Center.Y, geo.Radius,
                    geo.StartAngle, sweep, scale, ToPixel);
                paths.Add(new(points, geo.Kind == "circle", false,
                    member.MemberId));
            }
            else if (geo.Kind == "ellipse")
            {
                var major = geo.MajorAxis;
                // The major-axis length only picks the segment count; the minor extent comes from
                // RadiusRatio in the loop.
                var majorRadius = Math.Sqrt(major.X * major.X + major.Y * major.Y);
                var sweep = geo.EndParameter - geo.StartParameter;
                var segments = Segments(majorRadius * scale, sweep);
                var points = new List<RecognitionPreviewPoint>();
                for (var i = 0; i <= segments; i++)
                {
                    // Parametric point: cos p along the major axis plus sin p·ratio along that
                    // axis turned 90° counter-clockwise, which is the (−major.Y, major.X) term
                    // below.
                    var p = geo.StartParameter + sweep * i / segments;
                    var x = Math.Cos(p);
                    var y = Math.Sin(p) * geo.RadiusRatio;
                    points.Add(ToPixel(geo.Center.X + major.X * x -
                        major.Y * y,
                        geo.Center.Y + major.Y * x +
                        major.X * y));
                }
                // Marked closed only when the parameter span equals a full turn within 1e-8.
                paths.Add(new(points.AsReadOnly(), Math.Abs(sweep - Math.Tau) < 1e-8, false,
                    member.MemberId));
            }
            else
                throw new ArgumentException(
                    "This capture geometry has no preview renderer.");
        }
        return new(width, height, paths.AsReadOnly());
    }

    /// <summary>
    /// Each vertex's Bulge describes the segment to the next vertex, as tan of a quarter of its
    /// included angle; zero means straight.
    /// </summary>
    private static IReadOnlyList<RecognitionPreviewPoint> Polyline(
        List<CadRecognitionVertexDto> vertices, bool closed,
        double scale, Func<double, double, RecognitionPreviewPoint> pixel)
    {
        var output = new List<RecognitionPreviewPoint>();
        if (vertices.Count == 0) return output.AsReadOnly();
        output.Add(pixel(vertices[0].Point.X, vertices[0].Point.Y));
        // A closed polyline gets one extra edge from the last vertex back to the first through the
        // modulo below.
        var edges = closed ? vertices.Count : vertices.Count - 1;
        for (var e = 0; e < edges; e++)
        {
            var a = vertices[e];
            var b = vertices[(e + 1) % vertices.Count];
            var dx = b.Point.X - a.Point.X;
            var dy = b.Point.Y - a.Point.Y;
            var chord = Math.Sqrt(dx * dx + dy * dy);
            // Coincident points are drawn as a plain step, which keeps the division by chord below
            // from reaching zero.
            if (Math.Abs(a.Bulge) < 1e-12 || chord < 1e-12)
            {
                output.Add(pixel(b.Point.X, b.Point.Y));
                continue;
            }
            // midX/midY end up as the arc's center: the chord midpoint moved along the left normal
            // (−dy, dx)/chord by chord·(1−b²)/(4b). With bulge 1 the offset is 0, radius is
            // chord/2 and the sweep 4·atan(1) = π, a semicircle.
            var sagitta = chord *
                (1 - a.Bulge * a.Bulge) / (4 * a.Bulge);
            var midX = (a.Point.X + b.Point.X) / 2 - dy / chord * sagitta;
            var midY = (a.Point.Y + b.Point.Y) / 2 + dx / chord * sagitta;
            var radius = chord * (1 + a.Bulge * a.Bulge) /
                (4 * Math.Abs(a.Bulge));
            var start = Math.Atan2(a.Point.Y - midY, a.Point.X - midX);
            var arc = Arc(midX, midY, radius, start,
                4 * Math.Atan(a.Bulge), scale, pixel);
            // The first arc point repeats the vertex already in output, so it is dropped.
            output.AddRange(arc.Skip(1));
        }
        return output.AsReadOnly();
    }

    private static IReadOnlyList<RecognitionPreviewPoint> Arc(
        double x, double y, double radius, double start, double sweep,
        double scale, Func<double, double, RecognitionPreviewPoint> pixel)
    {
        // Returns segments+1 evenly spaced points, never fewer than two.
        var segments = Segments(radius * scale, sweep);
        var output = new List<RecognitionPreviewPoint>();
        for (var i = 0; i <= segments; i++)
        {
            var a = start + sweep * i / segments;
            output.Add(pixel(x + radius * Math.Cos(a),
                y + radius * Math.Sin(a)));
        }
        return output.AsReadOnly();
    }

    /// <summary>
    /// Picks a step so each chord strays about 0.35 px from the true curve, with step = 2·acos(1 −
    /// 0.35/r). At r = 100 px the step is about 0.167 rad, so a full circle gets 38 segments; below
    /// 0.35 px the step is π and a circle gets 2. The result is clamped to 1..2048.
    /// </summary>
    private static int Segments(double pixelRadius, double sweep)
    {
        var chord = Math.Min(1.0, 0.35 / Math.Max(pixelRadius, 1e-9));
        var maxStep = Math.Max(0.0001, 2 * Math.Acos(1 - chord));
        return Math.Max(1, Math.Min(2048,
            (int)Math.Ceiling(Math.Abs(sweep) / maxStep)));
    }
}

internal sealed class RecognitionInputState
{
    public CadRecognitionCaptureDto? Capture { get; private set; }
    public string? ArtifactId { get; private set; }
    public string? ArtifactSha256 { get; private set; }
    public bool Historical { get; private set; }
    public bool NativeLocationVerified { get; private set; }
    /// <summary>
    /// Moves through "none", "pending", "saved" and "failed".
    /// </summary>
    public string SaveState { get; private set; } = "none";

    public void Captured(CadRecognitionCaptureDto capture)
    {
        // The serialize round trip gives this state its own object, apart from the caller's
        // instance.
        Capture = Clone(capture);
        ArtifactId = null;
        ArtifactSha256 = null;
        Historical = false;
        // A fresh capture comes straight from the open drawing, so it counts as located and has no
        // artifact yet.
        NativeLocationVerified = true;
        SaveState = "pending";
    }

    public void Loaded(CadRecognitionCaptureDto capture, string artifactId,
        string? artifactSha256 = null)
    {
        // Both checks run before any field changes, so a throw leaves the earlier state as it was.
        if (string.IsNullOrWhiteSpace(artifactId))
            throw new ArgumentException("An artifact identity is required.");
        if (artifactSha256 is not null)
            RecognitionShxValidation.Sha(artifactSha256);
        Capture = Clone(capture);
        ArtifactId = artifactId;
        ArtifactSha256 = artifactSha256;
        Historical = true;
        // A stored capture must pass VerifyNativeLocation before it is treated as located.
        NativeLocationVerified = false;
        SaveState = "saved";
    }

    public void Saved(RecognitionCaptureArtifactStatusDto status)
    {
        // The digest is taken over the same serialization used for cloning, so it matches only if
        // the server stored exactly these bytes.
        var bytes = Capture is null ? Array.Empty<byte>() :
            CadRecognitionCaptureSerialization.Write(Capture);
        using var sha = SHA256.Create();
        var digest = Convert.ToHexString(
            sha.ComputeHash(bytes)).ToLowerInvariant();
        // Any single mismatch throws before the artifact fields are set, leaving SaveState at its
        // prior value.
        if (Capture is null || status.Status != "complete" ||
            status.CaptureId != Capture.CaptureId ||
            status.RegionId != Capture.RegionId ||
            status.Usable != CadRecognitionCaptureValidation.IsUsable(Capture) ||
            status.MemberCount != Capture.Members.Count ||
            status.DiagnosticCount != Capture.Diagnostics.Count ||
            string.IsNullOrWhiteSpace(status.ArtifactId) ||
            status.ByteLength != bytes.Length ||
            status.ReceivedBytes != bytes.Length ||
            status.Sha256 != digest ||
            status.EvidenceOrigin != "cad_capture_submission")
            throw new InvalidDataException(
                "Capture completion does not match the displayed input.");
        ArtifactId = status.ArtifactId;
        ArtifactSha256 = status.Sha256;
        SaveState = "saved";
    }

    public void SaveFailed()
    {
        // A loaded or already saved capture keeps "saved"; only an unsaved capture can fail.
        if (Capture is not null && ArtifactId is null)
            SaveState = "failed";
    }

    public void InvalidateNativeLocation() => NativeLocationVerified = false;

    public bool VerifyNativeLocation(CadRecognitionCaptureDto current)
    {
        // Cleared first so a throw from Validate leaves the flag false.
        NativeLocationVerified = false;
        CadRecognitionCaptureValidation.Validate(current);
        // Drawing identity, region and source fingerprint must all match; with no capture held the
        // result is false.
        NativeLocationVerified = Capture is not null &&
            Capture.DrawingIdentity == current.DrawingIdentity &&
            Capture.RegionId == current.RegionId &&
            Capture.SourceFingerprint == current.SourceFingerprint;
        return NativeLocationVerified;
    }

    private static CadRecognitionCaptureDto Clone(
        CadRecognitionCaptureDto value) =>
        CadRecognitionCaptureSerialization.Read(
            CadRecognitionCaptureSerialization.Write(value));
}

internal sealed record RecognitionLineProgress(
    string LineId,
    bool Excluded,
    bool TextConfirmed,
    bool MembersConfirmed,
    int MemberCount,
    bool MemberConflict)
{
    /// <summary>
    /// Pending means a retained line whose text or members are still unconfirmed.
    /// </summary>
    public bool Pending =>
        !Excluded && (!TextConfirmed || !MembersConfirmed);

    /// <summary>
    /// Exclusion outranks conflict, and conflict outranks confirmation.
    /// </summary>
    public string MemberStatus => Excluded ? "不生成" :
        MemberConflict ? "字划跨行重复" :
        MembersConfirmed ? $"已核对 {MemberCount} 个" : "字划待核对";
}

internal sealed class RecognitionReviewProgress
{
    public IReadOnlyList<RecognitionLineProgress> Lines { get; }
    public int RetainedCount => Lines.Count(x => !x.Excluded);
    public int ConfirmedTextCount =>
        Lines.Count(x => !x.Excluded && x.TextConfirmed);
    public int ConfirmedMembersCount =>
        Lines.Count(x => !x.Excluded && x.MembersConfirmed);
    /// <summary>
    /// A review where every line is excluded is never ready.
    /// </summary>
    public bool ReadyForPlan => RetainedCount > 0 &&
        Lines.All(x => x.Excluded || !x.Pending);

    private RecognitionReviewProgress(
        List<RecognitionLineProgress> lines) => Lines = lines;

    public static RecognitionReviewProgress Build(
        GetRecognitionReviewResultDto? review,
        IEnumerable<RecognizedSourceMemberAssignmentDto> assignments,
        IEnumerable<string> availableMemberIds)
    {
        var lines = new List<RecognitionLineProgress>();
        // With no review there are no lines, so ReadyForPlan is false and FindPending returns
        // null.
        if (review is null)
            return new RecognitionReviewProgress(lines);
        var members = new HashSet<string>(availableMemberIds,
            StringComparer.Ordinal);
        // ToDictionary throws if two assignments share a LineId.
        var assignmentMap = assignments.ToDictionary(x => x.LineId,
            StringComparer.Ordinal);
        var valid = new Dictionary<string,
            RecognizedSourceMemberAssignmentDto>(StringComparer.Ordinal);
        // An assignment counts only for a confirmed, retained line at the same content version and
        // text hash, with a confirmation time, and with a non-empty, duplicate-free member list
        // whose members all exist.
        foreach (var line in review.Lines)
            if (!line.Excluded && line.Confirmed &&
                assignmentMap.TryGetValue(line.Id, out var assignment) &&
                assignment.ContentVersion == line.ContentVersion &&
                assignment.TextSha256 == TextHash(line.SourceText) &&
                assignment.ConfirmedAt != default &&
                assignment.MemberIds.Count != 0 &&
                !assignment.MemberIds.Any(id => !members.Contains(id)) &&
                assignment.MemberIds.Distinct(StringComparer.Ordinal).Count()
                    == assignment.MemberIds.Count)
                valid.Add(line.Id, assignment);
        // Finds members used by more than one valid assignment: lines A [m1, m2] and B [m2] share
        // m2, so both lines conflict and neither has confirmed members.
        var duplicated = new HashSet<string>(valid.Values
            .SelectMany(x => x.MemberIds)
            .GroupBy(x => x, StringComparer.Ordinal)
            .Where(x => x.Count() > 1)
            .Select(x => x.Key), StringComparer.Ordinal);
        foreach (var line in review.Lines)
        {
            valid.TryGetValue(line.Id, out var assignment);
            var conflict = assignment is not null &&
                assignment.MemberIds.Any(duplicated.Contains);
            // MemberCount still reports a conflicted assignment's size.
            lines.Add(new(line.Id, line.Excluded, line.Confirmed,
                assignment is not null && !conflict,
                assignment?.MemberIds.Count ?? 0, conflict));
        }
        return new RecognitionReviewProgress(lines);
    }

    /// <summary>
    /// Searches cyclically, starting after afterLineId or at the first line when it is null or
    /// unknown. The final offset returns to the starting line, so a lone pending current line is
    /// found even without includeCurrent.
    /// </summary>
    public string? FindPending(string? afterLineId, bool includeCurrent)
    {
        var index = -1;
        for (var i = 0; i < Lines.Count; i++)
            if (Lines[i].LineId == afterLineId) { index = i; break; }
        if (includeCurrent && index >= 0 && Lines[index].Pending)
            return Lines[index].LineId;
        for (var offset = 1; offset <= Lines.Count; offset++)
        {
            var line = Lines[(index + offset) % Lines.Count];
            if (line.Pending) return line.LineId;
        }
        return null;
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, the same format Saved compares against.
    /// </summary>
    private static string TextHash(string text)
    {
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(
            Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }
}
