// Stand-in for Autodesk.AutoCAD.Geometry (AutoCAD 2026 managed API): points, vectors, 4x4
// matrices and the small collections the plug-in passes to the host. Plain replacement, not
// Autodesk code.
using System.Collections.ObjectModel;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry;

public readonly struct Point2d : IEquatable<Point2d>
{
    public Point2d(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }
    public static Point2d Origin => new(0, 0);
    public double GetDistanceTo(Point2d point) => Math.Sqrt((X - point.X) * (X - point.X) + (Y - point.Y) * (Y - point.Y));
    public bool Equals(Point2d other) => X == other.X && Y == other.Y;
    public override bool Equals(object? obj) => obj is Point2d other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1})", X, Y);
}

public readonly struct Point3d : IEquatable<Point3d>
{
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static Point3d Origin => new(0, 0, 0);

    public double DistanceTo(Point3d point) => (this - point).Length;

    public Point3d TransformBy(Matrix3d m)
    {
        var x = m[0, 0] * X + m[0, 1] * Y + m[0, 2] * Z + m[0, 3];
        var y = m[1, 0] * X + m[1, 1] * Y + m[1, 2] * Z + m[1, 3];
        var z = m[2, 0] * X + m[2, 1] * Y + m[2, 2] * Z + m[2, 3];
        var w = m[3, 0] * X + m[3, 1] * Y + m[3, 2] * Z + m[3, 3];
        return w == 1.0 || w == 0.0 ? new Point3d(x, y, z) : new Point3d(x / w, y / w, z / w);
    }

    public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    public static Point3d operator -(Point3d p, Vector3d v) => new(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public bool Equals(Point3d other) => X == other.X && Y == other.Y && Z == other.Z;
    public override bool Equals(object? obj) => obj is Point3d other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
    public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
}

public readonly struct Vector3d : IEquatable<Vector3d>
{
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static Vector3d XAxis => new(1, 0, 0);
    public static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    public Vector3d GetNormal()
    {
        var length = Length;
        return length == 0 ? this : new Vector3d(X / length, Y / length, Z / length);
    }

    public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
    public Vector3d CrossProduct(Vector3d v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
    public bool IsEqualTo(Vector3d v) => (this - v).Length <= 1e-10;

    public Vector3d TransformBy(Matrix3d m) => new(
        m[0, 0] * X + m[0, 1] * Y + m[0, 2] * Z,
        m[1, 0] * X + m[1, 1] * Y + m[1, 2] * Z,
        m[2, 0] * X + m[2, 1] * Y + m[2, 2] * Z);

    public static Vector3d operator *(Vector3d v, double s) => new(v.X * s, v.Y * s, v.Z * s);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public bool Equals(Vector3d other) => X == other.X && Y == other.Y && Z == other.Z;
    public override bool Equals(object? obj) => obj is Vector3d other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public static bool operator ==(Vector3d a, Vector3d b) => a.Equals(b);
    public static bool operator !=(Vector3d a, Vector3d b) => !a.Equals(b);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
}

public readonly struct Scale3d
{
    public Scale3d(double factor) : this(factor, factor, factor) { }
    public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
}

/// <summary>A 4x4 matrix, row-major, acting on column vectors (AutoCAD's convention).</summary>
public readonly struct Matrix3d : IEquatable<Matrix3d>
{
    private readonly double[]? _m; // null stands for the identity

    public Matrix3d(double[] data)
    {
        if (data is null || data.Length != 16) throw new ArgumentException("16 values expected.", nameof(data));
        _m = (double[])data.Clone();
    }

    public double this[int row, int column] => _m is null ? (row == column ? 1.0 : 0.0) : _m[row * 4 + column];

    public static Matrix3d Identity => default;

    public static Matrix3d Displacement(Vector3d v) => new([1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1]);

    /// <summary>Right-handed rotation by angle (radians) about an axis through center.</summary>
    public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
    {
        var u = axis.GetNormal();
        double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
        double r00 = t * u.X * u.X + c, r01 = t * u.X * u.Y - s * u.Z, r02 = t * u.X * u.Z + s * u.Y;
        double r10 = t * u.X * u.Y + s * u.Z, r11 = t * u.Y * u.Y + c, r12 = t * u.Y * u.Z - s * u.X;
        double r20 = t * u.X * u.Z - s * u.Y, r21 = t * u.Y * u.Z + s * u.X, r22 = t * u.Z * u.Z + c;
        return new([
            r00, r01, r02, center.X - (r00 * center.X + r01 * center.Y + r02 * center.Z),
            r10, r11, r12, center.Y - (r10 * center.X + r11 * center.Y + r12 * center.Z),
            r20, r21, r22, center.Z - (r20 * center.X + r21 * center.Y + r22 * center.Z),
            0, 0, 0, 1]);
    }

    /// <summary>Object coordinate system of a plane with this normal (AutoCAD's arbitrary axis algorithm).</summary>
    public static Matrix3d PlaneToWorld(Vector3d normal)
    {
        var n = normal.GetNormal();
        if (n.Length == 0 || n.IsEqualTo(Vector3d.ZAxis)) return Identity;
        var ax = Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64
            ? Vector3d.YAxis.CrossProduct(n).GetNormal()
            : Vector3d.ZAxis.CrossProduct(n).GetNormal();
        var ay = n.CrossProduct(ax).GetNormal();
        return new([ax.X, ay.X, n.X, 0, ax.Y, ay.Y, n.Y, 0, ax.Z, ay.Z, n.Z, 0, 0, 0, 0, 1]);
    }

    public static Matrix3d WorldToPlane(Vector3d normal) => PlaneToWorld(normal).Inverse();

    public static Matrix3d operator *(Matrix3d a, Matrix3d b)
    {
        var r = new double[16];
        for (var i = 0; i < 4; i++)
            for (var j = 0; j < 4; j++)
            {
                double sum = 0;
                for (var k = 0; k < 4; k++) sum += a[i, k] * b[k, j];
                r[i * 4 + j] = sum;
            }
        return new Matrix3d(r);
    }

    public Matrix3d Inverse()
    {
        // Gauss-Jordan elimination with partial pivoting.
        var a = new double[4, 8];
        for (var i = 0; i < 4; i++)
        {
            for (var j = 0; j < 4; j++) a[i, j] = this[i, j];
            a[i, i + 4] = 1;
        }
        for (var col = 0; col < 4; col++)
        {
            var pivot = col;
            for (var row = col + 1; row < 4; row++)
                if (Math.Abs(a[row, col]) > Math.Abs(a[pivot, col])) pivot = row;
            if (Math.Abs(a[pivot, col]) < 1e-300)
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Matrix is singular.");
            if (pivot != col)
                for (var j = 0; j < 8; j++) (a[col, j], a[pivot, j]) = (a[pivot, j], a[col, j]);
            var div = a[col, col];
            for (var j = 0; j < 8; j++) a[col, j] /= div;
            for (var row = 0; row < 4; row++)
            {
                if (row == col || a[row, col] == 0) continue;
                var factor = a[row, col];
                for (var j = 0; j < 8; j++) a[row, j] -= factor * a[col, j];
            }
        }
        var r = new double[16];
        for (var i = 0; i < 4; i++)
            for (var j = 0; j < 4; j++) r[i * 4 + j] = a[i, j + 4];
        return new Matrix3d(r);
    }

    public bool IsEqualTo(Matrix3d other)
    {
        for (var i = 0; i < 4; i++)
            for (var j = 0; j < 4; j++)
                if (Math.Abs(this[i, j] - other[i, j]) > 1e-10) return false;
        return true;
    }

    /// <summary>Uniform scale factor of the linear part (length of the transformed X axis).</summary>
    internal double ScaleFactor => Vector3d.XAxis.TransformBy(this).Length;

    public double[] ToArray()
    {
        var r = new double[16];
        for (var i = 0; i < 16; i++) r[i] = this[i / 4, i % 4];
        return r;
    }

    public bool Equals(Matrix3d other) => IsEqualTo(other);
    public override bool Equals(object? obj) => obj is Matrix3d other && Equals(other);
    public override int GetHashCode() => 0;
    public override string ToString() => "(" + string.Join(",", ToArray().Select(v => v.ToString(CultureInfo.InvariantCulture))) + ")";
}

public sealed class Point2dCollection : Collection<Point2d>, IDisposable
{
    public Point2dCollection(Point2d[] points) : base(new List<Point2d>(points)) { }
    /// <summary>
    /// Dispose does nothing in these stub collections, which keep their items in a managed list.
    /// AutoCAD's geometry collections wrap a native array that Dispose frees.
    /// </summary>
    public void Dispose() { }
}

public sealed class Point3dCollection : Collection<Point3d>, IDisposable
{
    public Point3dCollection() { }
    public Point3dCollection(Point3d[] points) : base(new List<Point3d>(points)) { }
    public void Dispose() { }
}

public sealed class DoubleCollection : Collection<double>, IDisposable
{
    public DoubleCollection(double[] values) : base(new List<double>(values)) { }
    public void Dispose() { }
}

public sealed class IntegerCollection : Collection<int>, IDisposable
{
    public IntegerCollection() { }
    public void Dispose() { }
}

/// <summary>A 2D curve of a hatch boundary loop made of edges.</summary>
public abstract class Curve2d
{
}

public sealed class Curve2dCollection : Collection<Curve2d>, IDisposable
{
    public void Dispose() { }
}
