// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry): only the members the plug-in calls.
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry;

public partial struct Vector3d : IEquatable<Vector3d>
{
    public Vector3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static Vector3d XAxis => new(1, 0, 0);

    public static Vector3d YAxis => new(0, 1, 0);

    public static Vector3d ZAxis => new(0, 0, 1);

    public double X { get; }

    public double Y { get; }

    public double Z { get; }

    public double Length => Math.Sqrt((X * X) + (Y * Y) + (Z * Z));

    public bool IsZeroLength() => Length <= Tolerance.Global.EqualVector;

    /// <summary>The unit vector; a zero vector stays zero.</summary>
    public Vector3d GetNormal()
    {
        double len = Length;
        return len == 0 ? this : new Vector3d(X / len, Y / len, Z / len);
    }

    public double DotProduct(Vector3d v) => (X * v.X) + (Y * v.Y) + (Z * v.Z);

    public Vector3d CrossProduct(Vector3d v) =>
        new((Y * v.Z) - (Z * v.Y), (Z * v.X) - (X * v.Z), (X * v.Y) - (Y * v.X));

    public Vector3d MultiplyBy(double factor) => new(X * factor, Y * factor, Z * factor);

    public Vector3d DivideBy(double divisor) => new(X / divisor, Y / divisor, Z / divisor);

    public Vector3d Negate() => new(-X, -Y, -Z);

    /// <summary>Unsigned angle between the vectors, 0 to π.</summary>
    public double GetAngleTo(Vector3d vector)
    {
        double cross = CrossProduct(vector).Length;
        double dot = DotProduct(vector);
        return Math.Atan2(cross, dot);
    }

    /// <summary>Angle from this vector to the other, counterclockwise about the reference vector, 0 to 2π.</summary>
    public double GetAngleTo(Vector3d vector, Vector3d referenceVector)
    {
        double angle = GetAngleTo(vector);
        return CrossProduct(vector).DotProduct(referenceVector) < 0 ? (2 * Math.PI) - angle : angle;
    }

    /// <summary>
    /// Angle of the vector projected onto the plane, measured from the plane's X axis
    /// counterclockwise about its normal, 0 to 2π. The plane's axes follow the arbitrary-axis rule
    /// (see <see cref="Plane"/>), so for a plane normal to Z it is the angle from the world X axis.
    /// </summary>
    public double AngleOnPlane(Plane plane)
    {
        plane.GetAxes(out _, out Vector3d xAxis, out Vector3d yAxis);
        double a = Math.Atan2(DotProduct(yAxis), DotProduct(xAxis));
        return a < 0 ? a + (2 * Math.PI) : a;
    }

    /// <summary>Applies the linear part of the transform (no translation).</summary>
    public Vector3d TransformBy(Matrix3d transform) => transform.Apply(this);

    public bool IsEqualTo(Vector3d vector) => IsEqualTo(vector, Tolerance.Global);

    public bool IsEqualTo(Vector3d vector, Tolerance tolerance) => (this - vector).Length <= tolerance.EqualVector;

    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static Vector3d operator -(Vector3d v) => v.Negate();

    public static Vector3d operator *(Vector3d v, double f) => v.MultiplyBy(f);

    public static Vector3d operator *(double f, Vector3d v) => v.MultiplyBy(f);

    public static Vector3d operator /(Vector3d v, double d) => v.DivideBy(d);

    public static Vector3d operator *(Matrix3d m, Vector3d v) => m.Apply(v);

    public static bool operator ==(Vector3d a, Vector3d b) => a.IsEqualTo(b);

    public static bool operator !=(Vector3d a, Vector3d b) => !a.IsEqualTo(b);

    public bool Equals(Vector3d other) => IsEqualTo(other);

    public override bool Equals(object obj) => obj is Vector3d v && IsEqualTo(v);

    public override int GetHashCode() => 0;

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
}
