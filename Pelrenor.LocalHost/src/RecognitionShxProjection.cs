/*
 * Checks that a native SHX result belongs to this job, then projects its candidates into
 * shx-candidates.json bytes. The geometry hash, job hash, DWG hash, member count, schema and
 * version must all match, or shx_result_binding is thrown. Each candidate must be a finite, flat,
 * non-degenerate quadrilateral near the geometry bounds. Output is built only after every
 * candidate passes.
 */
using System.Text.Json;
using Pelrenor.Application;
using Pelrenor.Contracts.Local;

namespace Pelrenor.LocalHost;

internal static class RecognitionShxProjection
{
    public static byte[] Candidates(RecognitionShxNativeResultDto native, RecognitionShxConsoleJobDto job, byte[] jobBytes, byte[] geometry)
    {
	if (RecognitionWorkerFiles.Hash(geometry) != job.GeometrySha256 ||
	    native.Schema != "pelrenor.recognition-shx-native.v1" ||
	    native.JobId != job.JobId || native.JobSha256 != RecognitionWorkerFiles.Hash(jobBytes) ||
	    native.DwgSha256 != job.DwgSha256 || native.InputMemberCount != job.Members.Count ||
	    native.RemainingGeometryCount < 0 || native.RemainingGeometryCount > job.Members.Count || native.Candidates is null || native.Candidates.Count > 2000 ||
	    native.NativeVersion is null || !native.NativeVersion.StartsWith("25.1", StringComparison.Ordinal))
	    throw new InvalidDataException("shx_result_binding");
	using var document = RecognitionWorkerFiles.Json(geometry);
	var bounds = document.RootElement.GetProperty("bounds").EnumerateArray().Select(x => x.GetDouble()).ToArray();
	// The bounds are [minX, minY, maxX, maxY], widened by 20% of the larger extent. For bounds [0,
	// 0, 100, 50] the margin is 20.000001, so X may range from -20 to 120 and Y from -20 to 70.
	var margin = Math.Max(bounds[2] - bounds[0], bounds[3] - bounds[1]) * .2 + 1e-6;
	var totalText = 0;
	foreach (var candidate in native.Candidates)
	{
	    if (candidate is null || string.IsNullOrWhiteSpace(candidate.Text) || candidate.Text.Length > 16384 ||
		candidate.RawText is null || candidate.RawText.Length > 32768 || !double.IsFinite(candidate.AngleDegrees) ||
		Math.Abs(candidate.AngleDegrees) > 360 || candidate.WorldPolygon is not { Count: 4 } ||
		candidate.WorldPolygon.Any(p => p is null || !double.IsFinite(p.X) || !double.IsFinite(p.Y) ||
		    !double.IsFinite(p.Z) || Math.Abs(p.Z) > 1e-6 || p.X < bounds[0] - margin ||
		    p.Y < bounds[1] - margin || p.X > bounds[2] + margin || p.Y > bounds[3] + margin))
		throw new InvalidDataException("shx_candidate_geometry");
	    totalText += candidate.Text.Length;
	    // The 200000-character limit applies to the sum across all candidates, not to each
	    // candidate.
	    if (totalText > 200000) throw new InvalidDataException("shx_text_budget");
	    var points = candidate.WorldPolygon; var ox = points[0].X; var oy = points[0].Y;
	    // This is the shoelace formula taken relative to the first point. For (0,0), (1,0), (1,1),
	    // (0,1) the terms are 0, 1, 1 and 0, so the area is 1. Collinear or repeated points give 0
	    // and are rejected.
	    var area = Math.Abs(points.Select((p, i) => (p.X - ox) * (points[(i + 1) % 4].Y - oy) - (points[(i + 1) % 4].X - ox) * (p.Y - oy)).Sum()) / 2;
	    if (!double.IsFinite(area) || area <= 0) throw new InvalidDataException("shx_candidate_empty");
	}
	// The output drops Z, RawText and the native fields, keeps X and Y per corner, and writes
	// confidence as null.
	return JsonSerializer.SerializeToUtf8Bytes(new {
	    schema = "pelrenor.recognition-shx-candidates.v1", geometrySha256 = job.GeometrySha256,
	    candidates = native.Candidates.Select(x => new { text = x.Text, polygon = x.WorldPolygon.Select(p => new[] { p.X, p.Y }), angleDegrees = x.AngleDegrees, confidence = (double?)null })
	});
    }
}
