// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry): only the members the plug-in calls.
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry;

public partial struct Point2d : IEquatable<Point2d>
{
    public Point2d(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; }

    public double Y { get; }

    public Vector2d GetVectorTo(Point2d point) => new(point.X - X, point.Y - Y);

    public double GetDistanceTo(Point2d point) => GetVectorTo(point).Length;

    public bool IsEqualTo(Point2d point) => IsEqualTo(point, Tolerance.Global);

    public bool IsEqualTo(Point2d point, Tolerance tolerance) => GetDistanceTo(point) <= tolerance.EqualPoint;

    public static Point2d operator +(Point2d p, Vector2d v) => new(p.X + v.X, p.Y + v.Y);

    public static Point2d operator -(Point2d p, Vector2d v) => new(p.X - v.X, p.Y - v.Y);

    public static Vector2d operator -(Point2d a, Point2d b) => new(a.X - b.X, a.Y - b.Y);

    /// <summary>Equality within Tolerance.Global, as AutoCAD compares points.</summary>
    public static bool operator ==(Point2d a, Point2d b) => a.IsEqualTo(b);

    public static bool operator !=(Point2d a, Point2d b) => !a.IsEqualTo(b);

    public bool Equals(Point2d other) => IsEqualTo(other);

    public override bool Equals(object obj) => obj is Point2d p && IsEqualTo(p);

    // Equality is tolerant, so no finer hash is consistent with it.
    public override int GetHashCode() => 0;

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1})", X, Y);
}
