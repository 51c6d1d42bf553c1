// Stand-in for Autodesk.AutoCAD.Colors (AutoCAD 2026 managed API): entity/layer colours by layer,
// by block, by AutoCAD Color Index or by true colour. Plain replacement, not Autodesk code.
using System.Globalization;

namespace Autodesk.AutoCAD.Colors;

public enum ColorMethod
{
    ByLayer = 192,
    ByBlock = 193,
    ByColor = 194,
    ByAci = 195,
    ByPen = 196,
    Foreground = 197,
    LayerOff = 198,
    LayerFrozen = 199,
    None = 200,
}

/// <summary>Immutable colour value; ToString gives "BYLAYER", "BYBLOCK", the index ("1") or "r,g,b".</summary>
public sealed class Color : IDisposable
{
    private Color(ColorMethod method, short index, byte red, byte green, byte blue)
    {
        ColorMethod = method;
        ColorIndex = index;
        Red = red;
        Green = green;
        Blue = blue;
    }

    public ColorMethod ColorMethod { get; }
    public short ColorIndex { get; }
    public byte Red { get; }
    public byte Green { get; }
    public byte Blue { get; }

    public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
    {
        switch (colorMethod)
        {
            case ColorMethod.ByLayer: return new Color(ColorMethod.ByLayer, 256, 0, 0, 0);
            case ColorMethod.ByBlock: return new Color(ColorMethod.ByBlock, 0, 0, 0, 0);
            case ColorMethod.ByAci:
            case ColorMethod.Foreground:
                if (colorIndex == 256) return FromColorIndex(ColorMethod.ByLayer, 256);
                if (colorIndex == 0) return FromColorIndex(ColorMethod.ByBlock, 0);
                if (colorIndex < 1 || colorIndex > 255) throw new ArgumentOutOfRangeException(nameof(colorIndex));
                var (r, g, b) = AciToRgb(colorIndex);
                return new Color(ColorMethod.ByAci, colorIndex, r, g, b);
            default:
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
        }
    }

    public static Color FromRgb(byte red, byte green, byte blue) => new(ColorMethod.ByColor, NearestAci(red, green, blue), red, green, blue);

    /// <summary>Inverse of ToString.</summary>
    internal static Color Parse(string text)
    {
        var value = text.Trim();
        if (value.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase)) return FromColorIndex(ColorMethod.ByLayer, 256);
        if (value.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase)) return FromColorIndex(ColorMethod.ByBlock, 0);
        var parts = value.Split(',');
        if (parts.Length == 3)
            return FromRgb(byte.Parse(parts[0], CultureInfo.InvariantCulture), byte.Parse(parts[1], CultureInfo.InvariantCulture), byte.Parse(parts[2], CultureInfo.InvariantCulture));
        return FromColorIndex(ColorMethod.ByAci, short.Parse(value, CultureInfo.InvariantCulture));
    }

    public override string ToString() => ColorMethod switch
    {
        ColorMethod.ByLayer => "BYLAYER",
        ColorMethod.ByBlock => "BYBLOCK",
        ColorMethod.ByColor => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", Red, Green, Blue),
        _ => ColorIndex.ToString(CultureInfo.InvariantCulture),
    };

    public override bool Equals(object? obj) => obj is Color other && other.ToString() == ToString();
    public override int GetHashCode() => ToString().GetHashCode();
    public void Dispose() { }

    /// <summary>The AutoCAD Color Index palette: 1-9 fixed, 10-249 hue rings, 250-255 greys.</summary>
    private static (byte, byte, byte) AciToRgb(short index)
    {
        switch (index)
        {
            case 1: return (255, 0, 0);
            case 2: return (255, 255, 0);
            case 3: return (0, 255, 0);
            case 4: return (0, 255, 255);
            case 5: return (0, 0, 255);
            case 6: return (255, 0, 255);
            case 7: return (255, 255, 255);
            case 8: return (128, 128, 128);
            case 9: return (192, 192, 192);
        }
        if (index >= 250)
        {
            var grey = (byte)(51 + (index - 250) * 204 / 5);
            return (grey, grey, grey);
        }
        var hue = (index / 10 - 1) * 15.0;
        var sub = index % 10;
        double value = (sub / 2) switch { 0 => 1.0, 1 => 0.8, 2 => 0.6, 3 => 0.5, _ => 0.3 };
        var saturation = sub % 2 == 0 ? 1.0 : 0.5;
        var (r, g, b) = HsvToRgb(hue, saturation, value);
        return ((byte)Math.Round(r * 255), (byte)Math.Round(g * 255), (byte)Math.Round(b * 255));
    }

    private static (double, double, double) HsvToRgb(double hue, double saturation, double value)
    {
        var c = value * saturation;
        var x = c * (1 - Math.Abs(hue / 60 % 2 - 1));
        var m = value - c;
        var (r, g, b) = (hue / 60) switch
        {
            < 1 => (c, x, 0.0),
            < 2 => (x, c, 0.0),
            < 3 => (0.0, c, x),
            < 4 => (0.0, x, c),
            < 5 => (x, 0.0, c),
            _ => (c, 0.0, x),
        };
        return (r + m, g + m, b + m);
    }

    private static short NearestAci(byte red, byte green, byte blue)
    {
        short best = 7;
        var bestDistance = double.MaxValue;
        for (short index = 1; index <= 255; index++)
        {
            var (r, g, b) = AciToRgb(index);
            var distance = Math.Pow(r - red, 2) + Math.Pow(g - green, 2) + Math.Pow(b - blue, 2);
            if (distance < bestDistance) { best = index; bestDistance = distance; }
        }
        return best;
    }
}
