// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry): only the members the plug-in calls.
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry;

public partial struct Point3d : IEquatable<Point3d>
{
    public Point3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    /// <summary>From an array of three coordinates.</summary>
    public Point3d(double[] xyz)
        : this(xyz[0], xyz[1], xyz[2])
    {
    }

    public static Point3d Origin => new(0, 0, 0);

    public double X { get; }

    public double Y { get; }

    public double Z { get; }

    public double[] ToArray() => [X, Y, Z];

    public Vector3d GetVectorTo(Point3d point) => new(point.X - X, point.Y - Y, point.Z - Z);

    public double DistanceTo(Point3d point) => GetVectorTo(point).Length;

    /// <summary>The point's 2D coordinates in the plane's coordinate system (projected onto the plane).</summary>
    public Point2d Convert2d(Plane plane)
    {
        plane.GetAxes(out Point3d origin, out Vector3d xAxis, out Vector3d yAxis);
        Vector3d v = origin.GetVectorTo(this);
        return new Point2d(v.DotProduct(xAxis), v.DotProduct(yAxis));
    }

    public Point3d TransformBy(Matrix3d transform) => transform.Apply(this);

    public bool IsEqualTo(Point3d point) => IsEqualTo(point, Tolerance.Global);

    public bool IsEqualTo(Point3d point, Tolerance tolerance) => DistanceTo(point) <= tolerance.EqualPoint;

    public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);

    public static Point3d operator -(Point3d p, Vector3d v) => new(p.X - v.X, p.Y - v.Y, p.Z - v.Z);

    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static Point3d operator *(Matrix3d m, Point3d p) => m.Apply(p);

    /// <summary>Equality within Tolerance.Global, as AutoCAD compares points.</summary>
    public static bool operator ==(Point3d a, Point3d b) => a.IsEqualTo(b);

    public static bool operator !=(Point3d a, Point3d b) => !a.IsEqualTo(b);

    public bool Equals(Point3d other) => IsEqualTo(other);

    public override bool Equals(object obj) => obj is Point3d p && IsEqualTo(p);

    // Equality is tolerant, so no finer hash is consistent with it.
    public override int GetHashCode() => 0;

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
}
