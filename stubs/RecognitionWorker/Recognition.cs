// The "recognize" request of the recognition worker stand-in (see Program.cs). The real worker
// renders the capture and runs an OCR model on the pictures; this stand-in renders the capture the
// same way (Raster.cs) but reads the vector strokes themselves, and only glyphs drawn as
// seven-segment strokes (digits and the letters A b C d E F H J L n o P r t U y): every other glyph
// is reported as "?". Members that touch form one glyph, glyphs side by side form one line, and a
// glyph smaller than 8 pixels in a rendering is not read in that rendering. Both renderings give a
// candidate per line (ids "ocr-initial-N" and "ocr-N"); the host's SHX candidates join the line
// they overlap ("shx-N").
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Pelrenor.Stubs.RecognitionWorker;

internal readonly record struct Point(double X, double Y);

internal readonly record struct Box(double MinX, double MinY, double MaxX, double MaxY)
{
    public double Width => MaxX - MinX;

    public double Height => MaxY - MinY;

    public static Box Of(IEnumerable<Point> points)
    {
        var list = points.ToList();
        return new Box(list.Min(p => p.X), list.Min(p => p.Y), list.Max(p => p.X), list.Max(p => p.Y));
    }

    public Box Union(Box other) => new(Math.Min(MinX, other.MinX), Math.Min(MinY, other.MinY), Math.Max(MaxX, other.MaxX), Math.Max(MaxY, other.MaxY));

    public Box Grow(double margin) => new(MinX - margin, MinY - margin, MaxX + margin, MaxY + margin);

    public bool Intersects(Box other) => other.MaxX >= MinX && other.MinX <= MaxX && other.MaxY >= MinY && other.MinY <= MaxY;

    public double Overlap(Box other) => Math.Max(0, Math.Min(MaxX, other.MaxX) - Math.Max(MinX, other.MinX)) * Math.Max(0, Math.Min(MaxY, other.MaxY) - Math.Max(MinY, other.MinY));

    public JsonArray Json() => new(MinX, MinY, MaxX, MaxY);
}

internal static class Recognition
{
    /// <summary>Segments a to g of a seven-segment cell (0..1 wide, 0..1 high).</summary>
    private static readonly (Point From, Point To)[] Segments =
    [
        (new(0, 1), new(1, 1)), (new(1, 1), new(1, 0.5)), (new(1, 0.5), new(1, 0)), (new(0, 0), new(1, 0)),
        (new(0, 0), new(0, 0.5)), (new(0, 0.5), new(0, 1)), (new(0, 0.5), new(1, 0.5)),
    ];

    private static readonly Dictionary<string, char> Glyphs = new(StringComparer.Ordinal)
    {
        ["abcdef"] = '0', ["bc"] = '1', ["abdeg"] = '2', ["abcdg"] = '3', ["bcfg"] = '4', ["acdfg"] = '5', ["acdefg"] = '6',
        ["abc"] = '7', ["abcdefg"] = '8', ["abcdfg"] = '9', ["abcefg"] = 'A', ["cdefg"] = 'b', ["adef"] = 'C', ["bcdeg"] = 'd',
        ["adefg"] = 'E', ["aefg"] = 'F', ["bcefg"] = 'H', ["bcde"] = 'J', ["def"] = 'L', ["ceg"] = 'n', ["cdeg"] = 'o',
        ["abefg"] = 'P', ["eg"] = 'r', ["defg"] = 't', ["bcdef"] = 'U', ["bcdfg"] = 'y',
    };

    public static JsonObject Run(JsonObject payload)
    {
        var geometryBytes = Program.Read(payload["geometry"], "pelrenor.recognition-geometry.v1");
        var configBytes = Program.Read(payload["config"], "pelrenor.recognition-config.v1");
        var shx = payload["shx_candidates"] is JsonObject shxReference
            ? JsonNode.Parse(Program.Read(shxReference, "pelrenor.recognition-shx-candidates.v1"))!
            : null;
        var enableOcr = payload["enable_ocr"]?.GetValue<bool>() ?? true;
        var geometry = JsonNode.Parse(geometryBytes)!;
        var config = JsonNode.Parse(configBytes)!;
        var render = config["render"]!;
        var alignment = config["alignment"]!;
        if (shx is not null && shx["geometrySha256"]?.GetValue<string>() != Program.Hash(geometryBytes))
        {
            throw new WorkerFailure("worker_shx_binding");
        }

        var window = Window(geometry["bounds"]!.AsArray());
        var samples = Math.Max(8, (int)Number(render, "curve_samples"));
        var members = geometry["members"]!.AsArray().Select(member => Sample(member!, samples)).Where(paths => paths.Count > 0).ToList();
        var fills = Number(render, "fill_hatches") != 0
            ? geometry["members"]!.AsArray().Where(member => member!["kind"]!.GetValue<string>() == "hatch")
                .SelectMany(member => member!["loops"]!.AsArray().Where(loop => loop!.AsArray().Count > 1).Select(loop => Path(loop!.AsArray(), true, samples))).ToList()
            : [];
        var glyphs = Cluster(members);

        // The first rendering: the configured width, or the fixed pixels per unit. In auto mode a
        // second rendering is scaled so that the median glyph reaches the target text height.
        var mode = render["scale_mode"]!.GetValue<string>();
        var initial = Raster.Layout(window, render, mode == "pixels_per_unit" ? Number(render, "pixels_per_unit") : null);
        var final = initial;
        var heights = glyphs.Select(glyph => glyph.Box.Height).Where(height => height > 0).Order().ToList();
        if (mode == "auto" && Number(render, "auto_passes") >= 2 && heights.Count > 0)
        {
            final = Raster.Layout(window, render, Number(render, "target_text_height") / heights[heights.Count / 2]);
        }

        var strokes = members.SelectMany(paths => paths).ToList();
        var imageInitial = Raster.Png(initial, strokes, fills, Number(render, "line_width"));
        var image = final == initial ? imageInitial : Raster.Png(final, strokes, fills, Number(render, "line_width"));

        var lines = enableOcr ? Lines(glyphs, alignment) : [];
        var candidates = new JsonArray();
        var resultLines = new List<(Box Box, double Angle, List<(string Id, string Text)> Candidates)>();
        foreach (var line in lines)
        {
            var entry = (line.Box, 0.0, new List<(string, string)>());
            foreach (var (stage, layout) in new[] { ("ocr-initial-", initial), ("ocr-", final) })
            {
                // Unlike the real worker, whose OCR model reads the rendered picture, this text
                // comes from the vector strokes. The layout enters only through its scale, which
                // decides whether a glyph reaches the 8-pixel cutoff in Read. The two candidates
                // of a line can therefore differ only in which glyphs that cutoff turns into "?".
                var (text, score) = Read(line.Glyphs, layout.Scale);
                var id = stage + (resultLines.Count + 1).ToString(CultureInfo.InvariantCulture);
                // OCR candidates always get angle 0. Glyphs and lines are grouped from unrotated
                // drawing boxes, so rotation_degrees changes the rendered pictures but never the
                // text read here.
                candidates.Add(Candidate(id, "ocr", text, score, line.Box, 0));
                entry.Item3.Add((id, text));
            }

            resultLines.Add(entry);
        }

        var shxIndex = 0;
        foreach (var item in shx?["candidates"]?.AsArray() ?? [])
        {
            var polygon = item!["polygon"]!.AsArray().Select(point => new Point(point![0]!.GetValue<double>(), point[1]!.GetValue<double>())).ToList();
            var box = Pad(Box.Of(polygon));
            var angle = ((item["angleDegrees"]!.GetValue<double>() % 360) + 360) % 360;
            var id = "shx-" + (++shxIndex).ToString(CultureInfo.InvariantCulture);
            var text = item["text"]!.GetValue<string>();
            candidates.Add(Candidate(id, "shx", text, null, box, angle >= 360 ? 0 : angle));
            var best = resultLines.Select((line, index) => (Overlap: line.Box.Overlap(box), Index: index)).Where(x => x.Overlap > 0).OrderByDescending(x => x.Overlap).FirstOrDefault();
            if (best.Overlap > 0)
            {
                resultLines[best.Index].Candidates.Insert(0, (id, text));
            }
            else
            {
                resultLines.Add((box, angle >= 360 ? 0 : angle, [(id, text)]));
            }
        }

        if (candidates.Count == 0)
        {
            throw new WorkerFailure("worker_recognition_no_candidates");
        }

        if (candidates.Count > Number(alignment, "max_candidates"))
        {
            throw new WorkerFailure("worker_recognition_candidate_limit");
        }

        // An SHX text is an exact font match, so it stands first in its line and gives the line's
        // initial text; otherwise the final rendering's reading does.
        var result = new JsonObject
        {
            ["schema"] = "pelrenor.recognition-result.v1",
            ["region_id"] = geometry["region_id"]!.GetValue<string>(),
            ["geometry_sha256"] = Program.Hash(geometryBytes),
            ["config_sha256"] = Program.Hash(configBytes),
            ["render"] = Raster.Describe(final, heights),
            ["scale_probe"] = final == initial ? null : new JsonObject { ["render"] = Raster.Describe(initial, heights) },
            ["candidates"] = candidates,
            ["lines"] = new JsonArray(resultLines.Select((line, index) => (JsonNode)new JsonObject
            {
                ["id"] = "line-" + (index + 1).ToString(CultureInfo.InvariantCulture),
                ["initial_text"] = line.Candidates.Any(c => c.Id.StartsWith("shx-", StringComparison.Ordinal)) ? line.Candidates[0].Text : line.Candidates[^1].Text,
                ["bounds"] = line.Box.Json(),
                ["angle_degrees"] = line.Angle,
                ["candidate_ids"] = new JsonArray(line.Candidates.Select(c => (JsonNode)c.Id).ToArray()),
            }).ToArray()),
        };
        if (final != initial)
        {
            File.WriteAllText("render-scaled.json", Raster.Describe(final, heights).ToJsonString());
        }

        File.WriteAllText("render-initial.json", Raster.Describe(initial, heights).ToJsonString());
        File.WriteAllText("ocr-initial.json", new JsonObject
        {
            ["candidates"] = new JsonArray(candidates.Where(c => c!["id"]!.GetValue<string>().StartsWith("ocr-initial-", StringComparison.Ordinal)).Select(c => c!.DeepClone()).ToArray()),
        }.ToJsonString());
        return new JsonObject
        {
            ["result"] = Program.Write("result.json", Encoding.UTF8.GetBytes(result.ToJsonString()), "pelrenor.recognition-result.v1"),
            ["image"] = Program.Write("image.png", image, "image/png"),
            ["image_initial"] = Program.Write("image-initial.png", imageInitial, "image/png"),
        };
    }

    private static JsonObject Candidate(string id, string route, string text, double? score, Box box, double angle) => new()
    {
        ["id"] = id,
        ["route"] = route,
        ["text"] = text,
        ["score"] = score,
        ["bounds"] = box.Json(),
        ["angle_degrees"] = angle,
    };

    internal static double Number(JsonNode section, string name) => section[name] switch
    {
        JsonValue value when value.TryGetValue<double>(out var number) => number,
        JsonValue value when value.TryGetValue<bool>(out var flag) => flag ? 1 : 0,
        _ => throw new WorkerFailure("worker_config_invalid"),
    };

    private static Box Window(JsonArray bounds) => new(bounds[0]!.GetValue<double>(), bounds[1]!.GetValue<double>(), bounds[2]!.GetValue<double>(), bounds[3]!.GetValue<double>());

    /// <summary>A member as polylines in drawing units; curves are sampled.</summary>
    private static List<Point[]> Sample(JsonNode member, int samples)
    {
        var kind = member["kind"]!.GetValue<string>();
        double Value(string name) => member[name]?.GetValue<double>() ?? 0;
        Point At(string name) => new(member[name]![0]!.GetValue<double>(), member[name]![1]!.GetValue<double>());
        switch (kind)
        {
            case "line":
            case "polyline":
                return [Path(member["vertices"]!.AsArray(), member["closed"]?.GetValue<bool>() == true, samples)];
            case "arc":
            case "circle":
            {
                var center = At("center");
                var start = kind == "circle" ? 0 : Value("start_angle");
                var end = kind == "circle" ? 2 * Math.PI : Value("end_angle");
                if (end <= start)
                {
                    end += 2 * Math.PI;
                }

                return [Curve(start, end, samples, t => new Point(center.X + Value("radius") * Math.Cos(t), center.Y + Value("radius") * Math.Sin(t)))];
            }

            case "ellipse":
            {
                var center = At("center");
                var major = At("major_axis");
                var ratio = Value("radius_ratio");
                return [Curve(Value("start_parameter"), Value("end_parameter"), samples, t => new Point(
                    center.X + major.X * Math.Cos(t) - ratio * major.Y * Math.Sin(t),
                    center.Y + major.Y * Math.Cos(t) + ratio * major.X * Math.Sin(t)))];
            }

            case "hatch":
                return member["loops"]!.AsArray().Where(loop => loop!.AsArray().Count > 1).Select(loop => Path(loop!.AsArray(), true, samples)).ToList();
            default:
                throw new WorkerFailure("worker_geometry_unsupported");
        }
    }

    /// <summary>Vertices [x, y, bulge, ...]; a bulge gives an arc to the next vertex.</summary>
    private static Point[] Path(JsonArray vertices, bool closed, int samples)
    {
        var points = vertices.Select(v => (Point: new Point(v![0]!.GetValue<double>(), v[1]!.GetValue<double>()), Bulge: v[2]!.GetValue<double>())).ToList();
        var result = new List<Point>();
        var count = closed ? points.Count : points.Count - 1;
        for (var index = 0; index < count; index++)
        {
            var (from, bulge) = points[index];
            var to = points[(index + 1) % points.Count].Point;
            result.Add(from);
            if (bulge == 0)
            {
                continue;
            }

            // The arc from "from" to "to" sweeps 4*atan(bulge), counter-clockwise for a positive bulge.
            var sweep = 4 * Math.Atan(bulge);
            var chord = Math.Sqrt((to.X - from.X) * (to.X - from.X) + (to.Y - from.Y) * (to.Y - from.Y));
            var offset = chord / 2 / Math.Tan(sweep / 2);
            var center = new Point((from.X + to.X) / 2 - offset * (to.Y - from.Y) / chord, (from.Y + to.Y) / 2 + offset * (to.X - from.X) / chord);
            var radius = Math.Sqrt((from.X - center.X) * (from.X - center.X) + (from.Y - center.Y) * (from.Y - center.Y));
            var start = Math.Atan2(from.Y - center.Y, from.X - center.X);
            var arc = Curve(start, start + sweep, samples, t => new Point(center.X + radius * Math.Cos(t), center.Y + radius * Math.Sin(t)));
            result.AddRange(arc[1..^1]);
        }

        result.Add(closed ? points[0].Point : points[^1].Point);
        return result.ToArray();
    }

    private static Point[] Curve(double start, double end, int samples, Func<double, Point> at)
    {
        var steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(end - start) / (2 * Math.PI) * samples));
        return Enumerable.Range(0, steps + 1).Select(step => at(start + (end - start) * step / steps)).ToArray();
    }

    private sealed record Glyph(Box Box, List<Point[]> Paths);

    private sealed record TextLine(Box Box, List<Glyph> Glyphs);

    /// <summary>Members whose boxes touch (within 5% of the larger one) make one glyph.</summary>
    private static List<Glyph> Cluster(List<List<Point[]>> members)
    {
        var boxes = members.Select(paths => Box.Of(paths.SelectMany(path => path))).ToList();
        var parent = Enumerable.Range(0, members.Count).ToArray();
        int Find(int index) => parent[index] == index ? index : parent[index] = Find(parent[index]);
        for (var a = 0; a < members.Count; a++)
        {
            for (var b = a + 1; b < members.Count; b++)
            {
                var margin = 0.05 * Math.Max(Math.Max(boxes[a].Width, boxes[a].Height), Math.Max(boxes[b].Width, boxes[b].Height));
                if (boxes[a].Grow(margin).Intersects(boxes[b]))
                {
                    parent[Find(a)] = Find(b);
                }
            }
        }

        return Enumerable.Range(0, members.Count).GroupBy(Find)
            .Select(group => new Glyph(group.Select(index => boxes[index]).Aggregate((x, y) => x.Union(y)), group.SelectMany(index => members[index]).ToList()))
            .ToList();
    }

    /// <summary>
    /// Glyphs left to right join the line whose last glyph overlaps them vertically (by the
    /// normal overlap ratio), is of a comparable height (max height ratio) and is near enough (max
    /// fragment gap ratio, in glyph heights). Lines are listed top to bottom.
    /// </summary>
    private static List<TextLine> Lines(List<Glyph> glyphs, JsonNode alignment)
    {
        var lines = new List<TextLine>();
        foreach (var glyph in glyphs.OrderBy(glyph => glyph.Box.MinX))
        {
            var line = lines.FirstOrDefault(line =>
            {
                var last = line.Glyphs[^1].Box;
                var low = Math.Max(Math.Min(last.Height, glyph.Box.Height), 1e-9);
                var high = Math.Max(Math.Max(last.Height, glyph.Box.Height), 1e-9);
                var overlap = Math.Min(last.MaxY, glyph.Box.MaxY) - Math.Max(last.MinY, glyph.Box.MinY);
                var gap = glyph.Box.MinX - last.MaxX;
                return overlap / low >= Number(alignment, "normal_overlap_ratio") && high / low <= Number(alignment, "max_height_ratio")
                    && gap <= Number(alignment, "max_fragment_gap_ratio") * high;
            });
            if (line is null)
            {
                lines.Add(new TextLine(glyph.Box, [glyph]));
            }
            else
            {
                lines[lines.IndexOf(line)] = new TextLine(line.Box.Union(glyph.Box), [.. line.Glyphs, glyph]);
            }
        }

        return lines.OrderByDescending(line => line.Box.MaxY).ThenBy(line => line.Box.MinX).Select(line => line with { Box = Pad(line.Box) }).ToList();
    }

    private static Box Pad(Box box) => box.Grow(0.1 * Math.Max(Math.Max(box.Height, box.Width), 1e-6));

    /// <summary>
    /// The line's text at a rendering scale: a space where glyphs stand more than half a line
    /// height apart; the score is the share of glyphs read.
    /// </summary>
    private static (string Text, double Score) Read(List<Glyph> glyphs, double scale)
    {
        var text = new StringBuilder();
        var read = 0;
        var height = glyphs.Max(glyph => glyph.Box.Height);
        for (var index = 0; index < glyphs.Count; index++)
        {
            if (index > 0 && glyphs[index].Box.MinX - glyphs[index - 1].Box.MaxX > height / 2)
            {
                text.Append(' ');
            }

            var glyph = glyphs[index].Box.Height * scale >= 8 ? Segment(glyphs[index]) : '?';
            read += glyph == '?' ? 0 : 1;
            text.Append(glyph);
        }

        return (text.ToString(), Math.Round((double)read / glyphs.Count, 3));
    }

    /// <summary>
    /// Points along the strokes, in the glyph's box scaled to the unit cell, mark the nearest
    /// segment (within 0.2) in 20 bins; a segment is drawn when 12 of its bins are marked. A glyph
    /// narrower than a quarter of its height stands in the right column (a "1").
    /// </summary>
    private static char Segment(Glyph glyph)
    {
        var box = glyph.Box;
        var narrow = box.Width < 0.25 * box.Height;
        var bins = new bool[7, 20];
        var step = box.Height / 60;
        foreach (var path in glyph.Paths)
        {
            for (var index = 0; index + 1 < path.Length; index++)
            {
                var (from, to) = (path[index], path[index + 1]);
                var length = Math.Sqrt((to.X - from.X) * (to.X - from.X) + (to.Y - from.Y) * (to.Y - from.Y));
                var count = Math.Max(1, (int)Math.Ceiling(length / step));
                for (var k = 0; k <= count; k++)
                {
                    var x = from.X + (to.X - from.X) * k / count;
                    var y = from.Y + (to.Y - from.Y) * k / count;
                    var cell = new Point(narrow ? 1 : (x - box.MinX) / box.Width, (y - box.MinY) / box.Height);
                    var (segment, distance, t) = Segments.Select((s, i) => Nearest(i, s, cell)).MinBy(x => x.Distance);
                    if (distance <= 0.2)
                    {
                        bins[segment, Math.Min(19, (int)(t * 20))] = true;
                    }
                }
            }
        }

        var key = string.Concat(Enumerable.Range(0, 7).Where(s => Enumerable.Range(0, 20).Count(b => bins[s, b]) >= 12).Select(s => (char)('a' + s)));
        return Glyphs.GetValueOrDefault(key, '?');
    }

    private static (int Segment, double Distance, double T) Nearest(int index, (Point From, Point To) segment, Point p)
    {
        var (dx, dy) = (segment.To.X - segment.From.X, segment.To.Y - segment.From.Y);
        var t = Math.Clamp(((p.X - segment.From.X) * dx + (p.Y - segment.From.Y) * dy) / (dx * dx + dy * dy), 0, 1);
        var (nx, ny) = (segment.From.X + t * dx - p.X, segment.From.Y + t * dy - p.Y);
        return (index, Math.Sqrt(nx * nx + ny * ny), t);
    }
}
