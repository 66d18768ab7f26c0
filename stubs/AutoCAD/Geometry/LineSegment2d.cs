// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry): only the members the plug-in calls.
using System;

namespace Autodesk.AutoCAD.Geometry;

/// <summary>A bounded 2D line; its parameter runs from 0 at StartPoint to 1 at EndPoint.</summary>
public partial class LineSegment2d : IDisposable
{
    public LineSegment2d(Point2d startPoint, Point2d endPoint)
    {
        StartPoint = startPoint;
        EndPoint = endPoint;
    }

    public Point2d StartPoint { get; }

    public Point2d EndPoint { get; }

    public double Length => StartPoint.GetDistanceTo(EndPoint);

    public void Dispose()
    {
    }
}
