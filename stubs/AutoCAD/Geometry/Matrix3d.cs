// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry): only the members the plug-in calls.
using System;

namespace Autodesk.AutoCAD.Geometry;

/// <summary>
/// A 4x4 transform, row-major, applied to column vectors (p' = M p). The default value is the
/// identity.
/// </summary>
public partial struct Matrix3d : IEquatable<Matrix3d>
{
    // Null stands for the identity, so default(Matrix3d) is usable.
    private readonly double[] m;

    /// <summary>From 16 values, row by row.</summary>
    public Matrix3d(double[] data)
    {
        if (data == null || data.Length != 16)
        {
            throw new ArgumentException("A matrix needs 16 values.", nameof(data));
        }

        m = (double[])data.Clone();
    }

    /// <summary>
    /// Here default(Matrix3d) acts as the identity, because a null array reads as identity entries;
    /// in AutoCAD a default-initialized Matrix3d is not the identity, so code that must run there
    /// should use Identity rather than default.
    /// </summary>
    public static Matrix3d Identity => default;

    public double this[int row, int column] => m == null ? (row == column ? 1.0 : 0.0) : m[(row * 4) + column];

    /// <summary>Origin and axes of the coordinate system the matrix maps the world one to.</summary>
    public CoordinateSystem3d CoordinateSystem3d =>
        new(Apply(Point3d.Origin), Apply(Vector3d.XAxis), Apply(Vector3d.YAxis));

    public static Matrix3d Displacement(Vector3d vector) =>
        new([1, 0, 0, vector.X, 0, 1, 0, vector.Y, 0, 0, 1, vector.Z, 0, 0, 0, 1]);

    /// <summary>Uniform scaling about a point.</summary>
    public static Matrix3d Scaling(double scaleAll, Point3d center) =>
        new([
            scaleAll, 0, 0, center.X * (1 - scaleAll),
            0, scaleAll, 0, center.Y * (1 - scaleAll),
            0, 0, scaleAll, center.Z * (1 - scaleAll),
            0, 0, 0, 1,
        ]);

    /// <summary>Rotation by the angle (radians, counterclockwise looking down the axis) about an axis through a point.</summary>
    public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
    {
        Vector3d u = axis.GetNormal();
        double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
        double r00 = (t * u.X * u.X) + c, r01 = (t * u.X * u.Y) - (s * u.Z), r02 = (t * u.X * u.Z) + (s * u.Y);
        double r10 = (t * u.X * u.Y) + (s * u.Z), r11 = (t * u.Y * u.Y) + c, r12 = (t * u.Y * u.Z) - (s * u.X);
        double r20 = (t * u.X * u.Z) - (s * u.Y), r21 = (t * u.Y * u.Z) + (s * u.X), r22 = (t * u.Z * u.Z) + c;
        // Translation keeps the center fixed: T = c - R c.
        double tx = center.X - ((r00 * center.X) + (r01 * center.Y) + (r02 * center.Z));
        double ty = center.Y - ((r10 * center.X) + (r11 * center.Y) + (r12 * center.Z));
        double tz = center.Z - ((r20 * center.X) + (r21 * center.Y) + (r22 * center.Z));
        return new Matrix3d([r00, r01, r02, tx, r10, r11, r12, ty, r20, r21, r22, tz, 0, 0, 0, 1]);
    }

    public Matrix3d Inverse()
    {
        double[] a = ToArray();
        double[] inv = Identity.ToArray();
        for (int col = 0; col < 4; col++)
        {
            int pivot = col;
            for (int r = col + 1; r < 4; r++)
            {
                if (Math.Abs(a[(r * 4) + col]) > Math.Abs(a[(pivot * 4) + col]))
                {
                    pivot = r;
                }
            }

            if (Math.Abs(a[(pivot * 4) + col]) < 1e-300)
            {
                throw new InvalidOperationException("The matrix is singular.");
            }

            if (pivot != col)
            {
                for (int k = 0; k < 4; k++)
                {
                    (a[(col * 4) + k], a[(pivot * 4) + k]) = (a[(pivot * 4) + k], a[(col * 4) + k]);
                    (inv[(col * 4) + k], inv[(pivot * 4) + k]) = (inv[(pivot * 4) + k], inv[(col * 4) + k]);
                }
            }

            double d = a[(col * 4) + col];
            for (int k = 0; k < 4; k++)
            {
                a[(col * 4) + k] /= d;
                inv[(col * 4) + k] /= d;
            }

            for (int r = 0; r < 4; r++)
            {
                if (r == col)
                {
                    continue;
                }

                double f = a[(r * 4) + col];
                if (f == 0)
                {
                    continue;
                }

                for (int k = 0; k < 4; k++)
                {
                    a[(r * 4) + k] -= f * a[(col * 4) + k];
                    inv[(r * 4) + k] -= f * inv[(col * 4) + k];
                }
            }
        }

        return new Matrix3d(inv);
    }

    /// <summary>Determinant of the 3x3 linear part; negative for a mirroring transform.</summary>
    internal double Determinant3x3() =>
        (this[0, 0] * ((this[1, 1] * this[2, 2]) - (this[1, 2] * this[2, 1])))
        - (this[0, 1] * ((this[1, 0] * this[2, 2]) - (this[1, 2] * this[2, 0])))
        + (this[0, 2] * ((this[1, 0] * this[2, 1]) - (this[1, 1] * this[2, 0])));

    public double[] ToArray()
    {
        double[] r = new double[16];
        for (int i = 0; i < 16; i++)
        {
            r[i] = this[i / 4, i % 4];
        }

        return r;
    }

    public static Matrix3d operator *(Matrix3d a, Matrix3d b)
    {
        double[] r = new double[16];
        for (int i = 0; i < 4; i++)
        {
            for (int j = 0; j < 4; j++)
            {
                double s = 0;
                for (int k = 0; k < 4; k++)
                {
                    s += a[i, k] * b[k, j];
                }

                r[(i * 4) + j] = s;
            }
        }

        return new Matrix3d(r);
    }

    public static bool operator ==(Matrix3d a, Matrix3d b) => a.Equals(b);

    public static bool operator !=(Matrix3d a, Matrix3d b) => !a.Equals(b);

    public bool Equals(Matrix3d other)
    {
        for (int i = 0; i < 16; i++)
        {
            if (Math.Abs(this[i / 4, i % 4] - other[i / 4, i % 4]) > Tolerance.Global.EqualVector)
            {
                return false;
            }
        }

        return true;
    }

    public override bool Equals(object obj) => obj is Matrix3d other && Equals(other);

    public override int GetHashCode() => 0;

    internal Point3d Apply(Point3d p)
    {
        if (m == null)
        {
            return p;
        }

        double x = (m[0] * p.X) + (m[1] * p.Y) + (m[2] * p.Z) + m[3];
        double y = (m[4] * p.X) + (m[5] * p.Y) + (m[6] * p.Z) + m[7];
        double z = (m[8] * p.X) + (m[9] * p.Y) + (m[10] * p.Z) + m[11];
        double w = (m[12] * p.X) + (m[13] * p.Y) + (m[14] * p.Z) + m[15];
        return w == 1.0 || w == 0.0 ? new Point3d(x, y, z) : new Point3d(x / w, y / w, z / w);
    }

    internal Vector3d Apply(Vector3d v) =>
        m == null
            ? v
            : new Vector3d(
                (m[0] * v.X) + (m[1] * v.Y) + (m[2] * v.Z),
                (m[4] * v.X) + (m[5] * v.Y) + (m[6] * v.Z),
                (m[8] * v.X) + (m[9] * v.Y) + (m[10] * v.Z));
}
