/*
 * Accepts or rejects a model-space recognition capture by checking every field against fixed
 * schema strings, numeric limits and hashes it recomputes itself. Validate checks the header, then
 * runs each member through ValidateMember and also checks the member's window, identity and
 * fingerprint. It then checks each diagnostic against the same window and handle set, and last
 * recomputes the source fingerprint. Member ids and fingerprints are SHA-256 digests of a
 * BinaryWriter stream, written as lowercase hex, so the write order in each hashing method is part
 * of the format. Every failure throws ArgumentException or its subclass ArgumentNullException, and
 * IsUsable and MatchesCurrent therefore throw on malformed input rather than return false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Pelrenor.Contracts.Local {
    public static class CadRecognitionCaptureValidation {
        /// <summary>
        /// These are the only codes a diagnostic may carry. IsBlocking treats crosses_boundary,
        /// hidden and empty_geometry as non-blocking and the other three as blocking.
        /// </summary>
        private static readonly HashSet<string> DiagnosticCodes = new HashSet<string>(
        new[]{ "crosses_boundary", "hidden", "empty_geometry", "bounds_unavailable", "unsupported_type", "geometry_invalid" },
        StringComparer.Ordinal);
        /// <summary>
        /// Stops at the first violation, and returns normally only if every check passes. Members
        /// are checked before the source fingerprint because SourceFingerprint reads each member's
        /// id and fingerprint.
        /// </summary>
        public static void Validate(CadRecognitionCaptureDto value) {
            if (value == null) throw new ArgumentNullException("value");
            if (value.Schema != "pelrenor-cad-recognition-capture.v1" || value.ToolVersion != "autocad-recognition-capture.v1" || value.Space != "model") Invalid("schema or space");
            Id(value.CaptureId, 128); Id(value.RegionId, 128); Id(value.DrawingInstanceId, 128);
            Sha(value.DrawingIdentity); Sha(value.ToolSha256); Handle(value.OwnerHandle);
            // An epoch of zero is allowed, but a default CapturedAt is rejected as unset.
            if (value.ActivationEpoch < 0 || value.CapturedAt == default(DateTimeOffset)) Invalid("lease or timestamp");
            // The window flag also requires a nonzero X and Y extent and a Z of exactly 0 on both
            // corners.
            Bounds(value.Window, true);
            if (value.Members == null || value.Diagnostics == null || value.Members.Count > CadRecognitionCaptureFormat.MaxMembers || value.Diagnostics.Count > CadRecognitionCaptureFormat.MaxDiagnostics) Invalid("capture cardinality");
            // One handle set is shared by members and diagnostics, so an object may appear only
            // once across both lists.
            var handles = new HashSet<string>(StringComparer.Ordinal);
            var members = new HashSet<string>(StringComparer.Ordinal);
            // This is a running total across all members, not a per-member limit. A hatch with
            // loops of 4 and 3 vertices adds 7 to it.
            var budget = 0;
            foreach (var member in value.Members) {
                ValidateMember(member);
                // The id is recomputed from the drawing identity and the object handle, so a
                // member whose id came from another drawing or handle fails. Contains compares
                // only X and Y.
                if (member.OwnerHandle != value.OwnerHandle || !Contains(value.Window, member.Bounds) ||
                member.MemberId != MemberId(value.DrawingIdentity, member.ObjectHandle) || !members.Add(member.MemberId) ||
                !handles.Add(member.ObjectHandle)) Invalid("member identity or window");
                // Safe to call here because ValidateMember has already rejected null vertex and
                // hatch-loop lists.
                budget += VertexCount(member.Geometry);
                if (budget > CadRecognitionCaptureFormat.MaxVertices) Invalid("vertex budget");
                Sha(member.GeometryFingerprint);
                // This is an ordinal string comparison, and Sha has already required lowercase
                // hex, so the stored value must match Hash output exactly.
                if (member.GeometryFingerprint != MemberFingerprint(member)) Invalid("member fingerprint");
            }
            foreach (var diagnostic in value.Diagnostics) {
                // Invalid always throws, so the lines below never see a null diagnostic.
                if (diagnostic == null) Invalid("null diagnostic");
                Handle(diagnostic.ObjectHandle); Id(diagnostic.ObjectType, 128);
                // Fails if the handle belongs to any member or to an earlier diagnostic.
                if (!handles.Add(diagnostic.ObjectHandle)) Invalid("diagnostic duplicates an object");
                // The stored flag must agree with the code; for example, a hidden diagnostic
                // marked Blocking fails.
                if (!DiagnosticCodes.Contains(diagnostic.Code) || diagnostic.Blocking != IsBlocking(diagnostic.Code)) Invalid("diagnostic code");
                if (diagnostic.EmptyHatchLoopTypes == null || diagnostic.EmptyHatchLoopTypes.Count > CadRecognitionCaptureFormat.MaxHatchLoops ||
                diagnostic.EmptyHatchLoopTypes.Any(x => x < 0 || x > 1023)) Invalid("empty hatch facts");
                // For empty_geometry the object must be a Hatch whose associative flag is exactly
                // false and whose associated count is exactly 0, so a null in either fails. The
                // loop-type list may have any length within the limit. Every other code must leave
                // all three empty-hatch fields empty or null.
                if (diagnostic.Code != "empty_geometry"
                ? diagnostic.EmptyHatchLoopTypes.Count > 0 || diagnostic.EmptyHatchAssociative != null || diagnostic.EmptyHatchAssociatedObjectCount != null
                : diagnostic.ObjectType != "Hatch" || diagnostic.EmptyHatchAssociative != false || diagnostic.EmptyHatchAssociatedObjectCount != 0) Invalid("empty hatch type");
                // These two codes must have no bounds, and every other code must have them.
                if (diagnostic.Code == "bounds_unavailable" || diagnostic.Code == "empty_geometry") {
                    if (diagnostic.Bounds != null) Invalid("unavailable bounds");
                } else {
                    if (diagnostic.Bounds == null) throw new ArgumentException("Diagnostic bounds are required.");
                    Bounds(diagnostic.Bounds, false);
                    // Because && binds tighter than ||, this reads as three separate failures.
                    // Take a window of 0..10 in X and bounds of 8..12: they intersect but are not
                    // contained. That passes as crosses_boundary and fails for a blocking code
                    // such as unsupported_type.
                    if (!Intersects(value.Window, diagnostic.Bounds) || diagnostic.Code == "crosses_boundary" && Contains(value.Window, diagnostic.Bounds) ||
                    diagnostic.Blocking && !Contains(value.Window, diagnostic.Bounds)) Invalid("diagnostic window");
                }
            }
            Sha(value.SourceFingerprint);
            // This comes last because the fingerprint covers the window, member ids and
            // fingerprints, and diagnostics, all checked above.
            if (value.SourceFingerprint != SourceFingerprint(value)) Invalid("source fingerprint");
        }
        /// <summary>
        /// Requires at least one member and no blocking diagnostics; non-blocking ones such as
        /// hidden are allowed.
        /// </summary>
        public static bool IsUsable(CadRecognitionCaptureDto value) { Validate(value); return value.Members.Count > 0 && !value.Diagnostics.Any(x => x.Blocking); }
        /// <summary>
        /// CaptureId and CapturedAt are not compared, so two captures of unchanged content taken at
        /// different times match. Content differences show up through SourceFingerprint.
        /// </summary>
        public static bool MatchesCurrent(CadRecognitionCaptureDto original, CadRecognitionCaptureDto current) {
            return IsUsable(original) && IsUsable(current) && original.RegionId == current.RegionId &&
            original.DrawingIdentity == current.DrawingIdentity && original.DrawingInstanceId == current.DrawingInstanceId &&
            original.ActivationEpoch == current.ActivationEpoch && original.SourceFingerprint == current.SourceFingerprint;
        }
        /// <summary>
        /// Checks one member on its own terms. Owner, window, id derivation and fingerprint
        /// agreement are checked only by Validate.
        /// </summary>
        public static void ValidateMember(CadRecognitionCaptureMemberDto value) {
            if (value == null) throw new ArgumentNullException("value");
            Id(value.MemberId); Handle(value.ObjectHandle); Handle(value.OwnerHandle); Id(value.LayerName, 256); Id(value.LinetypeName, 256); Id(value.LayerLinetypeName, 256);
            if (!value.Visible || !value.LayerVisible) Invalid("invisible member");
            // Only a Hatch may take its bounds from hatch loops; every other type must report
            // native bounds.
            if (value.BoundsSource != "native" && !(value.ObjectType == "Hatch" && value.BoundsSource == "hatch_loops_native_polyline")) Invalid("bounds source");
            // Point additionally requires both corners to lie within PlaneTolerance of Z = 0.
            Bounds(value.Bounds, false); Point(value.Bounds.Min); Point(value.Bounds.Max);
            Number(value.LinetypeScale);
            // Colors are 24-bit packed RGB, so valid values run from 0 to 0xFFFFFF.
            if (value.LinetypeScale <= 0 || value.ColorRgb < 0 || value.ColorRgb > 16777215 || value.LayerColorRgb < 0 || value.LayerColorRgb > 16777215) Invalid("display facts");
            var geometry = value.Geometry ?? throw new ArgumentException("Capture geometry is required.");
            if (geometry.Vertices == null || geometry.Vertices.Count > CadRecognitionCaptureFormat.MaxVertices) Invalid("vertices");
            Vector(geometry.Normal); Number(geometry.Thickness); Number(geometry.Elevation);
            if (geometry.ConstantWidth != null) Number(geometry.ConstantWidth.Value);
            Number(geometry.DefaultStartWidth); Number(geometry.DefaultEndWidth);
            Number(geometry.Radius); Number(geometry.StartAngle); Number(geometry.EndAngle); Number(geometry.RadiusRatio); Number(geometry.StartParameter); Number(geometry.EndParameter);
            if (geometry.HatchLoops == null || geometry.HatchLoops.Count > CadRecognitionCaptureFormat.MaxHatchLoops) Invalid("hatch loops");
            // Ellipse-only fields must stay at their defaults on other kinds; for example, a Line
            // with RadiusRatio 0.5 fails.
            if (value.ObjectType != "Ellipse" && (geometry.MajorAxis != null || geometry.RadiusRatio != 0 || geometry.StartParameter != 0 || geometry.EndParameter != 0)) Invalid("ellipse fields");
            // PatternName must be exactly empty on non-hatches, so a null also fails here.
            if (value.ObjectType != "Hatch" && (geometry.HatchLoops.Count != 0 || geometry.PatternName != "" || geometry.SolidFill || geometry.Associative || geometry.HatchStyle != 0)) Invalid("hatch fields");
            // Only flat geometry is accepted: thickness and elevation must be exactly 0, and
            // widths cannot be negative.
            if (geometry.Thickness != 0 || geometry.Elevation != 0 || geometry.ConstantWidth != null && geometry.ConstantWidth.Value < 0 || geometry.DefaultStartWidth < 0 || geometry.DefaultEndWidth < 0) Invalid("nonplanar or negative widths");
            string kind;
            // Polyline and Polyline2d share one kind; any type not listed throws.
            switch (value.ObjectType) {
            case "Line": kind = "line"; break;
            case "Polyline": case "Polyline2d": kind = "polyline"; break;
            case "Arc": kind = "arc"; break;
            case "Circle": kind = "circle"; break;
            case "Ellipse": kind = "ellipse"; break;
            case "Hatch": kind = "hatch"; break;
            default: throw new ArgumentException("Capture object type is unsupported.");
            }
            if (geometry.Kind != kind) Invalid("geometry kind");
            // Except for lines, the normal must be within PlaneTolerance of (0, 0, 1).
            if (kind != "line" && (Math.Abs(geometry.Normal.X) > CadRecognitionCaptureFormat.PlaneTolerance || Math.Abs(geometry.Normal.Y) > CadRecognitionCaptureFormat.PlaneTolerance || Math.Abs(geometry.Normal.Z - 1) > CadRecognitionCaptureFormat.PlaneTolerance)) Invalid("normal");
            if (kind == "line" || kind == "polyline") {
                // A line needs exactly 2 vertices, a polyline at least 2, and neither may carry
                // circle fields.
                if (geometry.Vertices.Count < 2 || kind == "line" && geometry.Vertices.Count != 2 || geometry.Center != null || geometry.Radius != 0 || geometry.StartAngle != 0 || geometry.EndAngle != 0) Invalid("linear parameters");
                foreach (var vertex in geometry.Vertices) {
                    if (vertex == null) Invalid("null vertex");
                    Point(vertex.Point); Number(vertex.Bulge); Number(vertex.StartWidth); Number(vertex.EndWidth);
                    // Polyline vertices may bulge and have non-negative widths, but line vertices
                    // must have zero bulge and widths.
                    if (vertex.StartWidth < 0 || vertex.EndWidth < 0 || kind == "line" && (vertex.Bulge != 0 || vertex.StartWidth != 0 || vertex.EndWidth != 0)) Invalid("vertex widths or bulge");
                }
                if (kind == "line" && (geometry.Closed || geometry.ConstantWidth != null || geometry.PolylineType != "" || geometry.LinetypeGenerationOn || geometry.DefaultStartWidth != 0 || geometry.DefaultEndWidth != 0)) Invalid("line fields");
                // A Polyline2d must report SimplePoly, and a Polyline must report an empty type.
                if ((value.ObjectType == "Polyline2d" && geometry.PolylineType != "SimplePoly") || (value.ObjectType == "Polyline" && geometry.PolylineType != "")) Invalid("polyline fit");
            } else if (kind == "arc" || kind == "circle") {
                Point(geometry.Center);
                // Both angles lie in [0, 2π]. A circle must leave both at 0, and the radius must
                // be strictly positive.
                if (geometry.Vertices.Count != 0 || geometry.Radius <= 0 || geometry.Closed || geometry.ConstantWidth != null || geometry.PolylineType != "" || geometry.LinetypeGenerationOn || geometry.DefaultStartWidth != 0 || geometry.DefaultEndWidth != 0 ||
                geometry.StartAngle < 0 || geometry.StartAngle > Math.PI * 2 || geometry.EndAngle < 0 || geometry.EndAngle > Math.PI * 2 ||
                kind == "circle" && (geometry.StartAngle != 0 || geometry.EndAngle != 0)) Invalid("circular parameters");
            } else {
                if (geometry.Vertices.Count != 0 || geometry.Radius != 0 || geometry.StartAngle != 0 || geometry.EndAngle != 0 || geometry.Closed || geometry.ConstantWidth != null ||
                geometry.PolylineType != "" || geometry.LinetypeGenerationOn || geometry.DefaultStartWidth != 0 || geometry.DefaultEndWidth != 0) Invalid("ellipse or hatch fields");
                if (kind == "ellipse") {
                    Point(geometry.Center); Point(geometry.MajorAxis);
                    // A squared length above 1e-12 means the major axis is longer than 1e-6. The
                    // end parameter must exceed the start, and the span may exceed 2π only by
                    // 1e-8, so a start of 0 with an end of 2π passes.
                    if (geometry.MajorAxis.X * geometry.MajorAxis.X + geometry.MajorAxis.Y * geometry.MajorAxis.Y <= 1e-12 || geometry.RadiusRatio < 0.000001 || geometry.RadiusRatio > 1 ||
                    geometry.StartParameter < 0 || geometry.StartParameter > Math.PI * 2 || geometry.EndParameter <= geometry.StartParameter || geometry.EndParameter - geometry.StartParameter > Math.PI * 2 + 1e-8) Invalid("ellipse parameters");
                } else {
                    // Only solid fills are accepted. The pattern name is compared without case, so
                    // "solid" passes, and at least one loop is required.
                    if (geometry.Center != null || !geometry.SolidFill || !string.Equals(geometry.PatternName, "SOLID", StringComparison.OrdinalIgnoreCase) ||
                    geometry.HatchStyle < 0 || geometry.HatchStyle > 2 || geometry.HatchLoops.Count == 0) Invalid("solid hatch");
                    var count = 0;
                    foreach (var loop in geometry.HatchLoops) {
                        if (loop == null || loop.Vertices == null || loop.LoopType < 0 || loop.LoopType > 1023) Invalid("hatch loop");
                        // A single-vertex loop fails, but an empty loop passes here; the total
                        // check below still needs at least one vertex overall.
                        if (loop.Vertices.Count == 1) Invalid("incomplete hatch loop");
                        // This counts only this hatch's loop vertices; the cross-member budget is
                        // enforced in Validate.
                        count += loop.Vertices.Count; if (count > CadRecognitionCaptureFormat.MaxVertices) Invalid("hatch vertex budget");
                        foreach (var vertex in loop.Vertices) {
                            if (vertex == null) throw new ArgumentException("Hatch vertex is required.");
                            Point(vertex.Point); Number(vertex.Bulge);
                            if (vertex.StartWidth != 0 || vertex.EndWidth != 0) Invalid("hatch widths");
                        }
                    }
                    if (count == 0) Invalid("empty hatch member");
                }
            }
        }
        /// <summary>
        /// Expects non-null lists. For example, 3 plain vertices plus loops of 4 and 5 vertices
        /// gives 12.
        /// </summary>
        public static int VertexCount(CadRecognitionGeometryDto value) { return value.Vertices.Count + value.HatchLoops.Sum(x => x.Vertices.Count); }
        /// <summary>
        /// Depends only on the drawing identity and the handle, so the same object in the same
        /// drawing gets the same id in every capture. BinaryWriter length-prefixes each string, so
        /// field boundaries cannot run together.
        /// </summary>
        public static string MemberId(string drawingIdentity, string handle) {
            return "member_" + Hash(writer => { writer.Write("pelrenor-cad-recognition-capture.v1"); writer.Write(drawingIdentity); writer.Write(handle); });
        }
        /// <summary>
        /// Hashes every member field except the stored fingerprint, in a fixed order. Each nullable
        /// field is preceded by a presence flag, so null and zero hash differently. Reordering or
        /// adding writes changes every fingerprint.
        /// </summary>
        public static string MemberFingerprint(CadRecognitionCaptureMemberDto value) {
            return Hash(writer => {
                writer.Write("autocad-recognition-capture.v1"); writer.Write(value.MemberId); writer.Write(value.ObjectHandle); writer.Write(value.ObjectType);
                writer.Write(value.OwnerHandle); writer.Write(value.LayerName); writer.Write(value.LayerLocked); writer.Write(value.LayerVisible); writer.Write(value.Visible);
                writer.Write(value.ColorMethod); writer.Write(value.ColorIndex); writer.Write(value.ColorRgb);
                writer.Write(value.LayerColorMethod); writer.Write(value.LayerColorIndex); writer.Write(value.LayerColorRgb);
                writer.Write(value.LinetypeName); writer.Write(value.LayerLinetypeName); writer.Write(value.LinetypeScale); writer.Write(value.LineWeight); writer.Write(value.LayerLineWeight);
                writer.Write(value.BoundsSource); WriteBounds(writer, value.Bounds); var g = value.Geometry; writer.Write(g.Kind); writer.Write(g.Closed); WritePoint(writer, g.Normal);
                writer.Write(g.Thickness); writer.Write(g.Elevation); writer.Write(g.ConstantWidth != null); if (g.ConstantWidth != null) writer.Write(g.ConstantWidth.Value); writer.Write(g.PolylineType); writer.Write(g.LinetypeGenerationOn); writer.Write(g.DefaultStartWidth); writer.Write(g.DefaultEndWidth);
                writer.Write(g.Center != null); if (g.Center != null) WritePoint(writer, g.Center); writer.Write(g.Radius); writer.Write(g.StartAngle); writer.Write(g.EndAngle); writer.Write(g.MajorAxis != null); if (g.MajorAxis != null) WritePoint(writer, g.MajorAxis); writer.Write(g.RadiusRatio); writer.Write(g.StartParameter); writer.Write(g.EndParameter);
                writer.Write(g.PatternName); writer.Write(g.SolidFill); writer.Write(g.Associative); writer.Write(g.HatchStyle); writer.Write(g.HatchLoops.Count); foreach (var loop in g.HatchLoops) { writer.Write(loop.LoopType); writer.Write(loop.Vertices.Count); foreach (var vertex in loop.Vertices) { WritePoint(writer, vertex.Point); writer.Write(vertex.Bulge); writer.Write(vertex.StartWidth); writer.Write(vertex.EndWidth); } }
                writer.Write(g.Vertices.Count); foreach (var vertex in g.Vertices) { WritePoint(writer, vertex.Point); writer.Write(vertex.Bulge); writer.Write(vertex.StartWidth); writer.Write(vertex.EndWidth); }
            });
        }
        /// <summary>
        /// Members are sorted by handle, and diagnostics by handle and then code, so list order
        /// does not change the hash. Member content enters only through MemberId and
        /// GeometryFingerprint.
        /// </summary>
        public static string SourceFingerprint(CadRecognitionCaptureDto value) {
            return Hash(writer => {
                writer.Write(value.Schema); writer.Write(value.ToolVersion); writer.Write(value.ToolSha256); writer.Write(value.DrawingIdentity);
                writer.Write(value.Space); writer.Write(value.OwnerHandle); WriteBounds(writer, value.Window); writer.Write(value.Members.Count);
                foreach (var member in value.Members.OrderBy(x => x.ObjectHandle, StringComparer.Ordinal)) { writer.Write(member.MemberId); writer.Write(member.GeometryFingerprint); }
                writer.Write(value.Diagnostics.Count);
                foreach (var diagnostic in value.Diagnostics.OrderBy(x => x.ObjectHandle, StringComparer.Ordinal).ThenBy(x => x.Code, StringComparer.Ordinal)) {
                    writer.Write(diagnostic.ObjectHandle); writer.Write(diagnostic.ObjectType); writer.Write(diagnostic.Code); writer.Write(diagnostic.Blocking);
                    writer.Write(diagnostic.Bounds != null); if (diagnostic.Bounds != null) WriteBounds(writer, diagnostic.Bounds);
                    writer.Write(diagnostic.EmptyHatchLoopTypes.Count); foreach (var type in diagnostic.EmptyHatchLoopTypes) writer.Write(type);
                    writer.Write(diagnostic.EmptyHatchAssociative != null); if (diagnostic.EmptyHatchAssociative != null) writer.Write(diagnostic.EmptyHatchAssociative.Value);
                    writer.Write(diagnostic.EmptyHatchAssociatedObjectCount != null); if (diagnostic.EmptyHatchAssociatedObjectCount != null) writer.Write(diagnostic.EmptyHatchAssociatedObjectCount.Value);
                }
            });
        }
        /// <summary>
        /// Min must not exceed Max on any axis, so non-window bounds may be degenerate, such as a
        /// vertical line with equal X.
        /// </summary>
        public static void Bounds(CadBounds3Dto value, bool window) {
            if (value == null) throw new ArgumentNullException("value"); Vector(value.Min); Vector(value.Max);
            if (value.Min.X > value.Max.X || value.Min.Y > value.Max.Y || value.Min.Z > value.Max.Z || window && (value.Min.X == value.Max.X || value.Min.Y == value.Max.Y || value.Min.Z != 0 || value.Max.Z != 0)) Invalid("bounds");
        }
        /// <summary>
        /// Edges are inclusive and Z is ignored; bounds equal to the window count as contained.
        /// </summary>
        public static bool Contains(CadBounds3Dto outer, CadBounds3Dto inner) { return inner.Min.X >= outer.Min.X && inner.Min.Y >= outer.Min.Y && inner.Max.X <= outer.Max.X && inner.Max.Y <= outer.Max.Y; }
        /// <summary>
        /// Edges are inclusive, so bounds that only touch the window's border still intersect it.
        /// </summary>
        public static bool Intersects(CadBounds3Dto outer, CadBounds3Dto inner) { return inner.Max.X >= outer.Min.X && inner.Min.X <= outer.Max.X && inner.Max.Y >= outer.Min.Y && inner.Min.Y <= outer.Max.Y; }
        /// <summary>
        /// Any string outside the three non-blocking codes, including unknown ones, counts as
        /// blocking.
        /// </summary>
        public static bool IsBlocking(string code) { return code != "crosses_boundary" && code != "hidden" && code != "empty_geometry"; }
        /// <summary>
        /// Vector allows any finite Z, as for normals. Point also requires Z within PlaneTolerance
        /// of 0.
        /// </summary>
        private static void Point(CadVector3Dto value) { Vector(value); if (Math.Abs(value.Z) > CadRecognitionCaptureFormat.PlaneTolerance) Invalid("nonzero plane"); }
        private static void Vector(CadVector3Dto value) { if (value == null) throw new ArgumentNullException("value"); Number(value.X); Number(value.Y); Number(value.Z); }
        private static void Number(double value) {
            // Rejects NaN, infinities and any magnitude beyond MaxCoordinate.
            if (double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > CadRecognitionCaptureFormat.MaxCoordinate) Invalid("numeric range");
        }
        private static void Id(string value, int max = 128) {
            // The value must be non-blank, have no leading or trailing whitespace, contain no
            // control characters, and stay within max characters.
            if (value == null || string.IsNullOrWhiteSpace(value) || value.Length > max || value != value.Trim() || value.Any(char.IsControl)) Invalid("identifier");
        }
        private static void Handle(string value) {
            // Accepts 1 to 16 uppercase hex characters that are not all zeros, so "1A3F" passes
            // while "1a3f" and "000" fail.
            Id(value, 16); if (value.All(x => x == '0') || value.Any(x => (x < '0' || x > '9') && (x < 'A' || x > 'F'))) Invalid("handle");
        }
        private static void Sha(string value) {
            // Requires exactly 64 lowercase hex characters, the same form that Hash produces.
            if (value == null || value.Length != 64 || value.Any(x => (x < '0' || x > '9') && (x < 'a' || x > 'f'))) Invalid("sha256");
        }
        private static void Invalid(string field) { throw new ArgumentException("Capture validation failed: " + field + "."); }
        private static string Hash(Action<BinaryWriter> write) {
            using (var stream = new MemoryStream()) {
                // The encoder writes no BOM and throws on invalid UTF-16. leaveOpen keeps the
                // stream readable after the writer is disposed, and Flush pushes any buffered
                // bytes into it.
                using (var writer = new BinaryWriter(stream, new UTF8Encoding(false, true), true)) { write(writer); writer.Flush(); }
                // BitConverter gives dash-separated uppercase pairs; removing the dashes and
                // lowercasing yields 64 lowercase hex characters.
                using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(stream.ToArray())).Replace("-", "").ToLowerInvariant();
            }
        }
        /// <summary>
        /// Each coordinate is written as an 8-byte double, in X, Y, Z order.
        /// </summary>
        private static void WritePoint(BinaryWriter writer, CadVector3Dto point) { writer.Write(point.X); writer.Write(point.Y); writer.Write(point.Z); }
        private static void WriteBounds(BinaryWriter writer, CadBounds3Dto value) { WritePoint(writer, value.Min); WritePoint(writer, value.Max); }
    }
}
