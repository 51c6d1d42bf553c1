// Rendering for the recognition worker stand-in (see Program.cs): the capture's strokes drawn black
// on white into an 8-bit grey PNG, as the real worker renders them for its OCR model. The layout
// follows the render settings: the rotation about the window centre, the padding, the scale (from
// the width, the pixels per unit or the target text height) and the pixel budget.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace Pelrenor.Stubs.RecognitionWorker;

/// <summary>
/// One rendering: pixel = (M0 x + M1 y + M2, M3 x + M4 y + M5) for drawing point (x, y).
/// </summary>
internal sealed record Layout(double Scale, int Width, int Height, double M0, double M1, double M2, double M3, double M4, double M5, bool BudgetClamped);

internal static class Raster
{
    public static Layout Layout(Box window, JsonNode render, double? scale)
    {
        var angle = Recognition.Number(render, "rotation_degrees") * Math.PI / 180;
        var (cos, sin) = (Math.Cos(angle), Math.Sin(angle));
        var (cx, cy) = ((window.MinX + window.MaxX) / 2, (window.MinY + window.MaxY) / 2);
        var corners = new[] { (window.MinX, window.MinY), (window.MaxX, window.MinY), (window.MinX, window.MaxY), (window.MaxX, window.MaxY) }
            .Select(p => new Point(cx + cos * (p.Item1 - cx) - sin * (p.Item2 - cy), cy + sin * (p.Item1 - cx) + cos * (p.Item2 - cy))).ToList();
        var rotated = Box.Of(corners);
        var padding = Math.Max(0, (int)Recognition.Number(render, "padding"));
        var (width, height) = (Math.Max(rotated.Width, 1e-9), Math.Max(rotated.Height, 1e-9));
        var s = scale ?? (Recognition.Number(render, "width") - 2 * padding) / width;
        var maxWidth = Math.Min(Recognition.Number(render, "max_width"), 8192);
        var maxPixels = Math.Min(Recognition.Number(render, "max_pixels"), 20_000_000);
        var clamped = false;
        int W() => (int)Math.Ceiling(width * s) + 2 * padding;
        int H() => (int)Math.Ceiling(height * s) + 2 * padding;
        while (s > 1e-12 && (W() > maxWidth || H() > 16384 || (double)W() * H() > maxPixels))
        {
            s *= Math.Min(0.99, Math.Min(Math.Min((maxWidth - 2 * padding) / (width * s), (16384 - 2 * padding) / (height * s)), Math.Sqrt(maxPixels / ((double)W() * H()))));
            clamped = true;
        }

        if (s <= 1e-12 || W() < 1 || H() < 1)
        {
            throw new WorkerFailure("worker_render_budget");
        }

        return new Layout(s, W(), H(), s * cos, -s * sin, padding + s * (cx - cos * cx + sin * cy - rotated.MinX),
            -s * sin, -s * cos, padding + s * (rotated.MaxY - cy + sin * cx + cos * cy), clamped);
    }

    public static JsonObject Describe(Layout layout, List<double> glyphHeights) => new()
    {
        ["width"] = layout.Width,
        ["height"] = layout.Height,
        ["pixels_per_unit"] = layout.Scale,
        ["world_to_pixel"] = new JsonArray(layout.M0, layout.M1, layout.M2, layout.M3, layout.M4, layout.M5),
        ["observed_text_height"] = glyphHeights.Count == 0
            ? null
            : new JsonObject { ["median"] = glyphHeights[glyphHeights.Count / 2] * layout.Scale, ["count"] = glyphHeights.Count },
        ["budget_clamped"] = layout.BudgetClamped,
    };

    public static byte[] Png(Layout layout, List<Point[]> strokes, List<Point[]> fills, double lineWidth)
    {
        var pixels = new byte[layout.Width * layout.Height];
        Array.Fill(pixels, (byte)255);
        Point Map(Point p) => new(layout.M0 * p.X + layout.M1 * p.Y + layout.M2, layout.M3 * p.X + layout.M4 * p.Y + layout.M5);
        foreach (var polygon in fills)
        {
            var points = polygon.Select(Map).ToArray();
            for (var row = 0; row < layout.Height; row++)
            {
                var y = row + 0.5;
                var crossings = new List<double>();
                for (var index = 0; index + 1 < points.Length; index++)
                {
                    var (a, b) = (points[index], points[index + 1]);
                    if ((a.Y <= y) != (b.Y <= y))
                    {
                        crossings.Add(a.X + (y - a.Y) / (b.Y - a.Y) * (b.X - a.X));
                    }
                }

                crossings.Sort();
                for (var index = 0; index + 1 < crossings.Count; index += 2)
                {
                    for (var x = Math.Max(0, (int)Math.Ceiling(crossings[index] - 0.5)); x < Math.Min(layout.Width, crossings[index + 1] - 0.5); x++)
                    {
                        pixels[row * layout.Width + x] = 0;
                    }
                }
            }
        }

        var brush = Math.Max(1, (int)Math.Round(lineWidth));
        foreach (var path in strokes)
        {
            for (var index = 0; index + 1 < path.Length; index++)
            {
                var (a, b) = (Map(path[index]), Map(path[index + 1]));
                var steps = Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y)) * 2));
                for (var step = 0; step <= steps; step++)
                {
                    var x0 = (int)Math.Floor(a.X + (b.X - a.X) * step / steps - brush / 2.0 + 0.5);
                    var y0 = (int)Math.Floor(a.Y + (b.Y - a.Y) * step / steps - brush / 2.0 + 0.5);
                    for (var y = Math.Max(0, y0); y < Math.Min(layout.Height, y0 + brush); y++)
                    {
                        for (var x = Math.Max(0, x0); x < Math.Min(layout.Width, x0 + brush); x++)
                        {
                            pixels[y * layout.Width + x] = 0;
                        }
                    }
                }
            }
        }

        // Scanlines each start with filter type 0 (none).
        using var raw = new MemoryStream();
        using (var zlib = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
        {
            for (var row = 0; row < layout.Height; row++)
            {
                zlib.WriteByte(0);
                zlib.Write(pixels, row * layout.Width, layout.Width);
            }
        }

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, layout.Width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), layout.Height);
        header[8] = 8;
        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", raw.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        var length = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        png.Write(length);
        var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        png.Write(body);
        var crc = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32(body));
        png.Write(crc);
    }

    private static uint Crc32(byte[] bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var value in bytes)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
        }

        return ~crc;
    }
}
