using System.Text.Json;
using Pelrenor.Contracts.Local;
using Pelrenor.Domain;

namespace Pelrenor.LocalHost;

/// <summary>
/// The recognition worker's geometry input and the projection of its result into a review.
/// </summary>
internal static class RecognitionWorkerProjection
{
    /// <summary>
    /// The capture as the worker reads it: the window as "bounds" (min x, min y, max x, max y), and
    /// each member's flat geometry, with no handle, layer or drawing identity. The region id is
    /// passed only in its opaque form.
    /// </summary>
    public static byte[] Geometry(CadRecognitionCaptureDto capture) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        schema = "pelrenor.recognition-geometry.v1",
        region_id = RecognitionWorkerSupervisor.OpaqueRegionId(capture.RegionId),
        bounds = new[] { capture.Window.Min.X, capture.Window.Min.Y, capture.Window.Max.X, capture.Window.Max.Y },
        members = capture.Members.Select(member => new
        {
            kind = member.Geometry.Kind,
            bounds = new[] { member.Bounds.Min.X, member.Bounds.Min.Y, member.Bounds.Max.X, member.Bounds.Max.Y },
            closed = member.Geometry.Closed,
            vertices = member.Geometry.Vertices.Select(x => new[] { x.Point.X, x.Point.Y, x.Bulge, x.StartWidth, x.EndWidth }),
            constant_width = member.Geometry.ConstantWidth,
            center = member.Geometry.Center is { } center ? new[] { center.X, center.Y } : null,
            radius = member.Geometry.Radius,
            start_angle = member.Geometry.StartAngle,
            end_angle = member.Geometry.EndAngle,
            major_axis = member.Geometry.MajorAxis is { } axis ? new[] { axis.X, axis.Y } : null,
            radius_ratio = member.Geometry.RadiusRatio,
            start_parameter = member.Geometry.StartParameter,
            end_parameter = member.Geometry.EndParameter,
            solid_fill = member.Geometry.SolidFill,
            loops = member.Geometry.HatchLoops.Select(loop => loop.Vertices.Select(x => new[] { x.Point.X, x.Point.Y, x.Bulge })),
        }),
    });

    /// <summary>
    /// The worker's result as the initial review of the run's mapping. The result must name the
    /// region it was given; only the local routes (OCR, SHX) may appear, and the domain checks
    /// every candidate, line and reference.
    /// </summary>
    public static CadRecognitionReview Review(byte[] resultJson, string regionId, string captureSha256, string mappingId)
    {
        using var document = RecognitionWorkerFiles.Json(resultJson);
        var root = document.RootElement;
        if (root.GetProperty("schema").GetString() != "pelrenor.recognition-result.v1" ||
            root.GetProperty("region_id").GetString() != RecognitionWorkerSupervisor.OpaqueRegionId(regionId))
            throw new InvalidDataException("recognition_result_identity");
        return CadRecognitionReview.Create(
            regionId,
            captureSha256,
            mappingId,
            root.GetProperty("candidates").EnumerateArray().Select(x => CadRecognitionCandidate.Create(
                x.GetProperty("id").GetString()!,
                x.GetProperty("route").GetString() switch
                {
                    "ocr" => CadRecognitionRoute.Ocr,
                    "shx" => CadRecognitionRoute.Shx,
                    _ => throw new InvalidDataException("recognition_result_route")
                },
                x.GetProperty("text").GetString()!,
                x.GetProperty("score").ValueKind == JsonValueKind.Null ? null : x.GetProperty("score").GetDouble(),
                Bounds(x.GetProperty("bounds")),
                x.GetProperty("angle_degrees").GetDouble())),
            root.GetProperty("lines").EnumerateArray().Select(x => CadRecognitionVisualLine.Create(
                x.GetProperty("id").GetString()!,
                x.GetProperty("initial_text").GetString()!,
                Bounds(x.GetProperty("bounds")),
                x.GetProperty("angle_degrees").GetDouble(),
                x.GetProperty("candidate_ids").EnumerateArray().Select(id => id.GetString()!))));
    }

    private static CadBounds3 Bounds(JsonElement value)
    {
        var box = value.EnumerateArray().Select(x => x.GetDouble()).ToArray();
        if (box.Length != 4) throw new InvalidDataException("recognition_result_bounds");
        return new(new(box[0], box[1], 0), new(box[2], box[3], 0));
    }
}
