// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry): only the members the plug-in calls.
using System;

namespace Autodesk.AutoCAD.Geometry;

/// <summary>An unbounded line through a point; Direction is a unit vector.</summary>
public partial class Line3d : IDisposable
{
    public Line3d(Point3d point, Vector3d direction)
    {
        PointOnLine = point;
        Direction = direction.GetNormal();
    }

    public Point3d PointOnLine { get; }

    public Vector3d Direction { get; }

    public void Dispose()
    {
    }
}
