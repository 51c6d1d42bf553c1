/*
 * Builds an immutable plan that places each confirmed recognized text line as one CAD text row
 * owning a set of captured drawing members, then fingerprints it. Create checks the ids, hashes,
 * position context and style, then pairs every source line with its assignment and accepts only
 * members that are unique, known, flat and inside the line rectangle. For each row it works out
 * the position, row height and width in the line's rotated frame. ComputeHash and ComputeStyleHash
 * feed fields in a fixed order into the length-prefixed Canonical builder, whose string is hashed
 * by CadRecognitionTextReview.Hash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Pelrenor.Domain;

/// <summary>Non-destructive scene projection over one exact confirmed capture source.</summary>
/// <remarks>Recognized source is intentionally not a native editable text document model.
/// It has its own review/confirmation gate and an unambiguous derived style; this keeps the
/// text-only studio distinct from original-geometry rebinding without weakening either rule.</remarks>
public sealed record CadRecognizedSourcePlan(
    string Id,
    string DocumentId,
    string OperationId,
    string CaptureArtifactId,
    string CaptureSha256,
    string SourceFingerprint,
    string RegionId,
    string MappingId,
    long DocumentRevision,
    long ReviewRevision,
    string ConfirmedSourceSha256,
    string DrawingIdentity,
    string DrawingInstanceId,
    long ActivationEpoch,
    string OwnerHandle,
    string PositionMode,
    CadVector3 Offset,
    CadRecognizedSourceStyle Style,
    IReadOnlyList<CadRecognizedSourceRow> Rows,
    DateTimeOffset CreatedAt,
    string PlanSha256)
{
    public const string TargetLayer = "PELRENOR_RECOGNIZED_SOURCE";

    /// <summary>Create an immutable projection only when every confirmed line explicitly owns
    /// a non-overlapping subset of the captured members.</summary>
    public static CadRecognizedSourcePlan Create(
        string id,
        string documentId,
        string operationId,
        string captureArtifactId,
        string sourceFingerprint,
        long documentRevision,
        CadRecognitionConfirmedSource source,
        string drawingIdentity,
        string drawingInstanceId,
        long activationEpoch,
        string ownerHandle,
        string positionMode,
        CadVector3 offset,
        CadRecognizedSourceStyle style,
        IReadOnlyList<CadRecognizedSourceMember> capturedMembers,
        IReadOnlyList<CadRecognizedSourceAssignment> assignments,
        DateTimeOffset createdAt)
    {
        foreach (var value in new[] { id, documentId, operationId, captureArtifactId, drawingInstanceId, ownerHandle})
            CadRecognitionGuard.Id(value, "id");
        // The source fingerprint, drawing identity and style fingerprint must each pass the
        // SHA-256 format guard.
        foreach (var value in new[] { sourceFingerprint, drawingIdentity, style.Fingerprint })
            CadRecognitionGuard.Sha256(value, "sourceFingerprint");
        offset.Validate("offset");
        // Offsets must be flat, and positionMode must be "original" or "offset". The "original"
        // mode also requires a zero offset, so "original" with offset (1,0,0) throws. Vertical
        // styles and non-finite or non-positive XScale values are rejected.
        if (offset.Z != 0 || (positionMode != "original" && positionMode != "offset") || (positionMode == "original" && offset != new CadVector3(0, 0, 0))
            || activationEpoch < 0 || documentRevision < 0 || createdAt == default
            || !double.IsFinite(style.XScale) || style.XScale <= 0 || !double.IsFinite(style.ObliqueAngle) || style.Vertical)
            throw new ArgumentException("Source generation context is unsupported.");
        CadRecognitionGuard.Id(style.Handle, "style");
        // Recomputing the hash from the style's own fields must give its stored fingerprint, so a
        // style edited after it was fingerprinted fails here.
        if (ComputeStyleHash(style) != style.Fingerprint) throw new ArgumentException("Source style fingerprint does not describe its parameters.");
        if (string.IsNullOrWhiteSpace(style.Name)
            || style.Name.Length > 255 || style.FontFile.Length > 1024 || style.BigFontFile.Length > 1024
            || style.FontDescriptorJson.Length > 8192) throw new ArgumentException("Source generation style is invalid.");
        // Requires 1 to 5000 members and exactly one assignment per line. Duplicate member ids or
        // assignment line ids make the ToDictionary calls below throw ArgumentException.
        if (capturedMembers.Count < 1 || capturedMembers.Count > 5000 || assignments.Count != source.Lines.Count)
            throw new ArgumentException("Source member coverage is incomplete.");
        var captured = capturedMembers.ToDictionary(x => x.Id, StringComparer.Ordinal);
        var assignmentsByLineId = assignments.ToDictionary(x => x.LineId, StringComparer.Ordinal);
        // Collects member ids across all lines, so each captured member can belong to only one
        // row.
        var used = new HashSet<string>(StringComparer.Ordinal);
        var rows = new List<CadRecognizedSourceRow>();
        foreach (var line in source.Lines)
        {
            // The assignment must be confirmed and match the line's current ContentVersion and
            // text hash. A line whose text changed after member confirmation is refused.
            if (!assignmentsByLineId.TryGetValue(line.Id, out var assignment) || assignment.ConfirmedAt == default
                || assignment.ContentVersion != line.ContentVersion || assignment.TextSha256 != line.Confirmation.TextSha256
                || assignment.MemberIds.Count == 0 || assignment.MemberIds.Count > 5000)
                throw new ArgumentException("A line needs explicit member confirmation for its current text.");
            var owned = new List<CadRecognizedSourceMember>();
            // Ordinal sorting fixes the member order inside a row, so the plan hash does not
            // depend on the order in which the caller listed the ids.
            foreach (var memberId in assignment.MemberIds.Order(StringComparer.Ordinal))
            {
                // Adding to used before the lookup also catches an id repeated within the same
                // assignment.
                if (!used.Add(memberId) || !captured.TryGetValue(memberId, out var member)) throw new ArgumentException("Source members repeat across lines or are outside the saved capture.");
                CadRecognitionGuard.Id(member.Id, "member");
                CadRecognitionGuard.Id(member.Handle, "member");
                CadRecognitionGuard.Sha256(member.GeometrySha256, "member");
                member.Bounds.Validate();
                // The line rectangle is not a claim about how much opaque glyph art the CAD
                // font extends against it. Allow a modest bounded difference here.
                var boundsTolerance = Math.Max(1e-8, (line.Bounds.Max.Y - line.Bounds.Min.Y) * 0.25);
                if (member.Bounds.Min.Z != 0 || member.Bounds.Max.Z != 0 || member.Bounds.Min.X < line.Bounds.Min.X - boundsTolerance || member.Bounds.Max.X > line.Bounds.Max.X + boundsTolerance || member.Bounds.Min.Y < line.Bounds.Min.Y - boundsTolerance || member.Bounds.Max.Y > line.Bounds.Max.Y + boundsTolerance)
                    throw new ArgumentException("A selected member is outside the current line geometry; split or correct the line first.");
                owned.Add(member);
            }
            // xAxis points along the text direction, and yAxis is xAxis turned 90 degrees
            // counterclockwise.
            var angle = line.AngleDegrees * Math.PI / 180;
            var xAxis = new CadVector3(Math.Cos(angle), Math.Sin(angle), 0);
            var yAxis = new CadVector3(-xAxis.Y, xAxis.X, 0);
            // Projecting the four corners of the axis-aligned line rectangle onto the rotated axes
            // gives its extent in the text frame. At angle 0, left is Min.X, bottom is Min.Y and
            // width is Max.X minus Min.X.
            var corners = new[] { line.Bounds.Min, line.Bounds.Max, new CadVector3(line.Bounds.Min.X, line.Bounds.Max.Y, 0), new CadVector3(line.Bounds.Max.X, line.Bounds.Min.Y, 0) };
            var left = corners.Min(p => Project(p, xAxis));
            var bottom = corners.Min(p => Project(p, yAxis));
            var width = corners.Max(p => Project(p, xAxis)) - left;
            // The projected height is shared equally among the text's lines: a 10-unit-tall line
            // whose text holds one '\n' gets a rowHeight of 5.
            var rowHeight = (corners.Max(p => Project(p, yAxis)) - bottom) / (line.SourceText.Count(c => c == '\n') + 1);
            // Maps the frame's lower-left corner (left, bottom) back to drawing coordinates and
            // adds the offset. At 90 degrees this comes out at about (Max.X, Min.Y).
            var position = new CadVector3(xAxis.X * left + yAxis.X * bottom + offset.X, xAxis.Y * left + yAxis.Y * bottom + offset.Y, 0);
            rows.Add(new(line.Id, line.SourceText, line.Confirmation.TextSha256, line.ContentVersion,
                line.RequiresMText ? "MText" : "DBText", position, rowHeight, width, line.AngleDegrees, owned.AsReadOnly(), assignment.ConfirmedAt));
        }
        // PlanSha256 starts empty and is filled by the with-expression. ComputeHash never reads
        // PlanSha256, so the placeholder does not affect the result.
        var plan = new CadRecognizedSourcePlan(id, documentId, operationId, captureArtifactId,
            source.CaptureSha256, sourceFingerprint, source.RegionId, source.MappingId,
            documentRevision, source.ReviewRevision, source.SourceSha256, drawingIdentity, drawingInstanceId, activationEpoch,
            ownerHandle, positionMode, offset, style, rows.AsReadOnly(), createdAt, "");
        return plan with { PlanSha256 = ComputeHash(plan) };
    }

    /// <summary>
    /// A 2D dot product, with Z ignored.
    /// </summary>
    internal static double Project(CadVector3 point, CadVector3 axis) => point.X * axis.X + point.Y * axis.Y;

    /// <summary>
    /// Writes a version tag first, then every field in a fixed order. Count prefixes before the
    /// rows and members keep list boundaries unambiguous.
    /// </summary>
    public static string ComputeHash(CadRecognizedSourcePlan p)
    {
        var value = new Canonical();
        value.Add("pelrenor-recognized-source-plan.v1");
        foreach (var item in new[] { p.Id, p.DocumentId, p.OperationId, p.CaptureArtifactId, p.CaptureSha256, p.SourceFingerprint, p.RegionId, p.MappingId }) value.Add(item);
        value.Integer(p.DocumentRevision); value.Integer(p.ReviewRevision); value.Add(p.ConfirmedSourceSha256);
        value.Add(p.DrawingIdentity); value.Add(p.DrawingInstanceId); value.Integer(p.ActivationEpoch); value.Add(p.OwnerHandle); value.Add(p.PositionMode); value.Point(p.Offset);
        // The style is included through a fresh hash of its parameters rather than its stored
        // Fingerprint.
        value.Add(ComputeStyleHash(p.Style));
        value.Integer(p.Rows.Count);
        foreach (var row in p.Rows)
        {
            value.Add(row.LineId); value.Add(row.Text); value.Add(row.TextSha256); value.Integer(row.ContentVersion); value.Add(row.ObjectType);
            value.Point(row.Position); value.Number(row.Height); value.Number(row.Width); value.Number(row.AngleDegrees);
            value.Integer(row.Members.Count);
            // Member bounds are hashed too, so moving a captured member changes the plan hash.
            foreach (var member in row.Members) { value.Add(member.Id); value.Add(member.Handle); value.Add(member.GeometrySha256); value.Point(member.Bounds.Min); value.Point(member.Bounds.Max); }
            value.Time(row.MembersConfirmedAt);
        }
        value.Time(p.CreatedAt);
        return value.Hash();
    }

    public static string ComputeStyleHash(CadRecognizedSourceStyle style)
    {
        var value = new Canonical();
        value.Add("pelrenor-recognized-source-style.v1");
        value.Add(style.Handle); value.Add(style.Name); value.Add(style.FontFile); value.Add(style.BigFontFile);
        value.Number(style.XScale); value.Number(style.ObliqueAngle); value.Add(style.Vertical ? "true" : "false"); value.Add(style.FontDescriptorJson);
        return value.Hash();
    }

    /// <summary>
    /// Builds a string in which every value is length-prefixed. "a" followed by "bc" gives
    /// "1:a2:bc", while "ab" followed by "c" gives "2:ab1:c", so different splits never collide.
    /// </summary>
    private sealed class Canonical
    {
        private readonly StringBuilder _value = new();
        public void Add(string text) => _value.Append(text.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(text);
        public void Integer(long number) => Add(number.ToString(CultureInfo.InvariantCulture));
        /// <summary>
        /// A double is encoded as its IEEE bit pattern in 16 hex digits, so 1.0 becomes
        /// "3ff0000000000000". Zero is mapped to 0 first, so +0 and -0 hash alike.
        /// </summary>
        public void Number(double number) => Add((number == 0 ? 0 : BitConverter.DoubleToInt64Bits(number)).ToString("x16", CultureInfo.InvariantCulture));
        public void Point(CadVector3 point) { Number(point.X); Number(point.Y); Number(point.Z); }
        /// <summary>
        /// Converting to UTC before round-trip formatting makes the same instant hash the same
        /// whatever offset it carried.
        /// </summary>
        public void Time(DateTimeOffset time) => Add(time.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        public string Hash() => CadRecognitionTextReview.Hash(_value.ToString());
    }
}
