/*
 * Defines the recognition capture document and its guarded JSON round trip. Read first rejects
 * empty or oversized input. It then uses a parsed JsonDocument to check that the members and
 * diagnostics arrays exist, that member, diagnostic, hatch-loop and total vertex counts stay
 * within the CadRecognitionCaptureFormat limits, and that no object repeats a property name. Only
 * after that does it deserialize with options that refuse unknown properties and run
 * CadRecognitionCaptureValidation. Write validates first and checks the encoded size afterwards,
 * and both directions share one options instance and the same 8,388,608-byte cap.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelrenor.Contracts.Local
{
    public sealed class CadRecognitionCaptureDto
    {
        /// <summary>
        /// Schema and ToolVersion start with fixed identifiers, so a new capture carries them
        /// without being set. Read does not compare them itself.
        /// </summary>
        public string Schema { get; set; } = "pelrenor-cad-recognition-capture.v1";
        public string ToolVersion { get; set; } = "autocad-recognition-capture.v1";
        public string ToolSha256 { get; set; } = string.Empty;
        public string CaptureId { get; set; } = string.Empty;
        public string RegionId { get; set; } = string.Empty;
        public string DrawingIdentity { get; set; } = string.Empty;
        public string DrawingInstanceId { get; set; } = string.Empty;
        public string OwnerHandle { get; set; } = string.Empty;
        public string Space { get; set; } = "model";
        public CadBounds3Dto Window { get; set; } = new();
        public List<CadRecognitionCaptureMemberDto> Members { get; set; } = new();
        public List<CadRecognitionCaptureDiagnosticDto> Diagnostics { get; set; } = new();
        public string SourceFingerprint { get; set; } = string.Empty;
        public long ActivationEpoch { get; set; }
        public DateTimeOffset CapturedAt { get; set; }
    }

    public sealed class CadRecognitionCaptureMemberDto
    {
        public string MemberId { get; set; } = string.Empty;
        public string ObjectHandle { get; set; } = string.Empty;
        public string ObjectType { get; set; } = string.Empty;
        public string OwnerHandle { get; set; } = string.Empty;
        public string LayerName { get; set; } = string.Empty;
        public bool LayerLocked { get; set; }
        public bool LayerVisible { get; set; }
        public bool Visible { get; set; }
        public int ColorMethod { get; set; }
        public int ColorIndex { get; set; }
        public int ColorRgb { get; set; }
        public int LayerColorMethod { get; set; }
        public int LayerColorIndex { get; set; }
        public int LayerColorRgb { get; set; }
        public string LinetypeName { get; set; } = string.Empty;
        public string LayerLinetypeName { get; set; } = string.Empty;
        public double LinetypeScale { get; set; }
        public int LineWeight { get; set; }
        public int LayerLineWeight { get; set; }
        public CadBounds3Dto Bounds { get; set; } = new();
        /// <summary>
        /// This defaults to "native", and no other value is named in these contracts.
        /// </summary>
        public string BoundsSource { get; set; } = "native";
        public CadRecognitionGeometryDto Geometry { get; set; } = new();
        public string GeometryFingerprint { get; set; } = string.Empty;
    }

    public sealed class CadRecognitionGeometryDto
    {
        public string Kind { get; set; } = string.Empty;
        public List<CadRecognitionVertexDto> Vertices { get; set; } = new();
        public bool Closed { get; set; }
        public CadVector3Dto Normal { get; set; } = new();
        public double Thickness { get; set; }
        public double Elevation { get; set; }
        public string PolylineType { get; set; } = string.Empty;
        /// <summary>
        /// This is nullable while the default start and end widths are plain doubles, so "no
        /// constant width" stays distinct from a width of zero.
        /// </summary>
        public double? ConstantWidth { get; set; }
        public bool LinetypeGenerationOn { get; set; }
        public double DefaultStartWidth { get; set; }
        public double DefaultEndWidth { get; set; }
        public CadVector3Dto? Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public CadVector3Dto? MajorAxis { get; set; }
        public double RadiusRatio { get; set; }
        public double StartParameter { get; set; }
        public double EndParameter { get; set; }
        public bool SolidFill { get; set; }
        public string PatternName { get; set; } = string.Empty;
        public bool Associative { get; set; }
        public int HatchStyle { get; set; }
        public List<CadRecognitionHatchLoopDto> HatchLoops { get; set; } = new();
    }

    public sealed class CadRecognitionHatchLoopDto
    {
        public int LoopType { get; set; }
        public List<CadRecognitionVertexDto> Vertices { get; set; } = new();
    }

    public sealed class CadRecognitionVertexDto
    {
        public CadVector3Dto Point { get; set; } = new();
        public double Bulge { get; set; }
        public double StartWidth { get; set; }
        public double EndWidth { get; set; }
    }

    public sealed class CadRecognitionCaptureDiagnosticDto
    {
        public string Code { get; set; } = string.Empty;
        public string ObjectHandle { get; set; } = string.Empty;
        public string ObjectType { get; set; } = string.Empty;
        public bool Blocking { get; set; }
        public CadBounds3Dto? Bounds { get; set; }
        public bool? EmptyHatchAssociative { get; set; }
        public int? EmptyHatchAssociatedObjectCount { get; set; }
        public List<int> EmptyHatchLoopTypes { get; set; } = new();
    }

    public static class CadRecognitionCaptureSerialization
    {
        /// <summary>
        /// The options are built from a copy of LocalJson.Options, so disallowing unmapped members
        /// here does not change the shared options. With Disallow set, any JSON property that maps
        /// to no DTO member makes deserialization throw a JsonException.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new(LocalJson.Options)
        { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };

        public static CadRecognitionCaptureDto Read(byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));
            // Size is checked before any parsing, so an oversized payload is never loaded into a
            // JsonDocument. 8,388,608 is 8 × 1024 × 1024.
            if (bytes.Length == 0 || bytes.Length > 8388608)
                throw new ArgumentException("Capture bytes exceed their limit.");
            // The document is disposed when Read returns. Its elements are used only for the
            // pre-checks and never escape this method.
            using var document = JsonDocument.Parse(bytes);
            // TryGetProperty matches names exactly, so a root whose arrays are spelled with
            // different letter case fails here with a JsonException.
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("members", out var members) ||
                !document.RootElement.TryGetProperty("diagnostics", out var diagnostics) ||
                members.ValueKind != JsonValueKind.Array ||
                diagnostics.ValueKind != JsonValueKind.Array)
                throw new JsonException("Capture arrays are required.");
            // Counts are checked on the raw arrays before any element becomes a DTO, so these
            // limits bound the work that deserialization will do.
            if (members.GetArrayLength() > CadRecognitionCaptureFormat.MaxMembers || diagnostics.GetArrayLength() > CadRecognitionCaptureFormat.MaxDiagnostics)
                throw new ArgumentException("Capture cardinality exceeds its limit.");
            // The tally is cumulative over all members and includes hatch-loop vertices. For
            // example, a member with 3 vertices, followed by one with 2 vertices and a loop of 4,
            // gives totals of 3 and then 9. The limit is tested after each member, so Read stops
            // at the first member that pushes the total over.
            var vertexCount = 0;
            foreach (var member in members.EnumerateArray())
            {
                // Malformed members are skipped here rather than rejected, and deserialization and
                // validation decide what happens to them.
                if (member.ValueKind != JsonValueKind.Object ||
                    !member.TryGetProperty("geometry", out var geometry) ||
                    geometry.ValueKind != JsonValueKind.Object)
                    continue;
                if (geometry.TryGetProperty("vertices", out var vertices) &&
                    vertices.ValueKind == JsonValueKind.Array)
                    vertexCount += vertices.GetArrayLength();
                if (geometry.TryGetProperty("hatch_loops", out var loops) &&
                    loops.ValueKind == JsonValueKind.Array)
                {
                    // This limit applies to each member separately, unlike the vertex total.
                    if (loops.GetArrayLength() > CadRecognitionCaptureFormat.MaxHatchLoops)
                        throw new ArgumentException("Capture loops exceed their limit.");
                    foreach (var loop in loops.EnumerateArray())
                        if (loop.ValueKind == JsonValueKind.Object &&
                            loop.TryGetProperty("vertices", out var loopVertices) &&
                            loopVertices.ValueKind == JsonValueKind.Array)
                            vertexCount += loopVertices.GetArrayLength();
                }
                if (vertexCount > CadRecognitionCaptureFormat.MaxVertices)
                    throw new ArgumentException("Capture vertices exceed their limit.");
            }
            // JsonDocument accepts repeated property names, so the whole tree is walked to reject
            // any object that repeats one. The comparison is ordinal, so "a" and "A" count as
            // different names.
            CheckDuplicateProperties(document.RootElement);
            // The capture is deserialized again from the original bytes, not from the document, so
            // the input is parsed twice.
            var capture = JsonSerializer.Deserialize<CadRecognitionCaptureDto>(bytes, Options)
                ?? throw new JsonException("Capture is required.");
            // Semantic rules run last, on the fully typed object, after every structural limit has
            // passed.
            CadRecognitionCaptureValidation.Validate(capture);
            return capture;
        }

        public static byte[] Write(CadRecognitionCaptureDto capture)
        {
            // Validation runs before serializing, so an invalid capture is never encoded. The size
            // limit can only be checked after encoding, when the byte length is known.
            CadRecognitionCaptureValidation.Validate(capture);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(capture, Options);
            if (bytes.Length > 8388608)
                throw new ArgumentException("Capture bytes exceed their limit.");
            return bytes;
        }

        /// <summary>
        /// The walk recurses into every object value and array item. Its depth is bounded by the
        /// JsonDocument parse in Read, whose default options reject nesting beyond 64 levels.
        /// </summary>
        private static void CheckDuplicateProperties(JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Object)
            {
                // A fresh set is made for each object, so the same name may appear in sibling or
                // nested objects.
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in element.EnumerateObject())
                {
                    if (!names.Add(property.Name))
                        throw new JsonException("Duplicate capture property.");
                    CheckDuplicateProperties(property.Value);
                }
            }
            else if (element.ValueKind == JsonValueKind.Array)
                foreach (var item in element.EnumerateArray()) CheckDuplicateProperties(item);
        }
    }
}
