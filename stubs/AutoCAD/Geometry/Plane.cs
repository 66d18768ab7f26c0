// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry): only the members the plug-in calls.
using System;

namespace Autodesk.AutoCAD.Geometry;

/// <summary>
/// A plane through a point with a normal. Its 2D coordinate system (used by Convert2d and
/// AngleOnPlane) takes the X axis by AutoCAD's arbitrary-axis rule, the same rule that places a
/// polyline's or arc's object coordinate system: for the normal Z it is the world X and Y.
/// </summary>
public partial class Plane
{
    public Plane()
        : this(Point3d.Origin, Vector3d.ZAxis)
    {
    }

    public Plane(Point3d origin, Vector3d normal)
    {
        if (normal.IsZeroLength())
        {
            throw new ArgumentException("The normal of a plane cannot be zero.", nameof(normal));
        }

        PointOnPlane = origin;
        Normal = normal.GetNormal();
    }

    public Point3d PointOnPlane { get; }

    public Vector3d Normal { get; }

    /// <summary>X axis of the object coordinate system of a normal (arbitrary-axis rule).</summary>
    internal static Vector3d ArbitraryXAxis(Vector3d normal)
    {
        Vector3d n = normal.GetNormal();
        const double limit = 1.0 / 64.0;
        Vector3d x = Math.Abs(n.X) < limit && Math.Abs(n.Y) < limit
            ? Vector3d.YAxis.CrossProduct(n)
            : Vector3d.ZAxis.CrossProduct(n);
        return x.GetNormal();
    }

    internal void GetAxes(out Point3d origin, out Vector3d xAxis, out Vector3d yAxis)
    {
        origin = PointOnPlane;
        xAxis = ArbitraryXAxis(Normal);
        yAxis = Normal.CrossProduct(xAxis).GetNormal();
    }
}
