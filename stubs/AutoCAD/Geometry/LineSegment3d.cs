// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry): only the members the plug-in calls.
using System;

namespace Autodesk.AutoCAD.Geometry;

/// <summary>A bounded line; its parameter runs from 0 at StartPoint to 1 at EndPoint.</summary>
public partial class LineSegment3d : IDisposable
{
    public LineSegment3d(Point3d startPoint, Point3d endPoint)
    {
        StartPoint = startPoint;
        EndPoint = endPoint;
    }

    public Point3d StartPoint { get; }

    public Point3d EndPoint { get; }

    public Vector3d Direction => StartPoint.GetVectorTo(EndPoint);

    public double Length => StartPoint.DistanceTo(EndPoint);

    public Point3d EvaluatePoint(double parameter) => StartPoint + (Direction * parameter);

    /// <summary>Parameter of the point's projection onto the line.</summary>
    public double GetParameterOf(Point3d point)
    {
        Vector3d d = Direction;
        double len2 = d.DotProduct(d);
        return len2 == 0 ? 0 : StartPoint.GetVectorTo(point).DotProduct(d) / len2;
    }

    /// <summary>The parameter <paramref name="length"/> away from <paramref name="startParameter"/> along the line.</summary>
    public double GetParameterAtLength(double startParameter, double length, bool forward, double tolerance)
    {
        double len = Length;
        if (len == 0)
        {
            return startParameter;
        }

        return startParameter + ((forward ? length : -length) / len);
    }

    public double GetLength(double fromParameter, double toParameter, double tolerance) =>
        Math.Abs(toParameter - fromParameter) * Length;

    public void Dispose()
    {
    }
}
