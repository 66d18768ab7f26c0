// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry): only the members the plug-in calls.
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry;

public partial struct Vector2d : IEquatable<Vector2d>
{
    public Vector2d(double x, double y)
    {
        X = x;
        Y = y;
    }

    public static Vector2d XAxis => new(1, 0);

    public double X { get; }

    public double Y { get; }

    public double Length => Math.Sqrt((X * X) + (Y * Y));

    /// <summary>Angle from the X axis, 0 to 2π.</summary>
    public double Angle
    {
        get
        {
            double a = Math.Atan2(Y, X);
            return a < 0 ? a + (2 * Math.PI) : a;
        }
    }

    public Vector2d GetNormal()
    {
        double len = Length;
        return len == 0 ? this : new Vector2d(X / len, Y / len);
    }

    public double DotProduct(Vector2d v) => (X * v.X) + (Y * v.Y);

    public static Vector2d operator +(Vector2d a, Vector2d b) => new(a.X + b.X, a.Y + b.Y);

    public static Vector2d operator -(Vector2d a, Vector2d b) => new(a.X - b.X, a.Y - b.Y);

    public static Vector2d operator -(Vector2d v) => new(-v.X, -v.Y);

    public static Vector2d operator *(Vector2d v, double f) => new(v.X * f, v.Y * f);

    public static Vector2d operator *(double f, Vector2d v) => new(v.X * f, v.Y * f);

    public static bool operator ==(Vector2d a, Vector2d b) => a.Equals(b);

    public static bool operator !=(Vector2d a, Vector2d b) => !a.Equals(b);

    public bool Equals(Vector2d other) => (this - other).Length <= Tolerance.Global.EqualVector;

    public override bool Equals(object obj) => obj is Vector2d v && Equals(v);

    public override int GetHashCode() => 0;

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1})", X, Y);
}
