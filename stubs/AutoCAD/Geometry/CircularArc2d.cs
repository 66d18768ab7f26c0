// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry): only the members the plug-in calls.
using System;

namespace Autodesk.AutoCAD.Geometry;

/// <summary>
/// A 2D circular arc. Its parameter is the angle (radians) from the reference vector, counted
/// clockwise when IsClockWise and counterclockwise otherwise; the arc runs from parameter
/// StartAngle to EndAngle, and the length between two parameters is radius times their difference.
/// </summary>
public partial class CircularArc2d : IDisposable
{
    public CircularArc2d(Point2d center, double radius, double startAngle, double endAngle, Vector2d referenceVector, bool isClockWise)
    {
        Center = center;
        Radius = radius;
        ReferenceVector = referenceVector.Length == 0 ? Vector2d.XAxis : referenceVector.GetNormal();
        IsClockWise = isClockWise;
        StartAngle = startAngle;
        while (endAngle < startAngle)
        {
            endAngle += 2 * Math.PI;
        }

        EndAngle = endAngle;
    }

    public Point2d Center { get; }

    public double Radius { get; }

    public Vector2d ReferenceVector { get; }

    public bool IsClockWise { get; }

    public double StartAngle { get; }

    public double EndAngle { get; }

    public Point2d StartPoint => EvaluatePoint(StartAngle);

    public Point2d EndPoint => EvaluatePoint(EndAngle);

    public Point2d EvaluatePoint(double parameter)
    {
        double a = ReferenceVector.Angle + (IsClockWise ? -parameter : parameter);
        return new Point2d(Center.X + (Radius * Math.Cos(a)), Center.Y + (Radius * Math.Sin(a)));
    }

    public double GetParameterOf(Point2d point)
    {
        double a = Center.GetVectorTo(point).Angle - ReferenceVector.Angle;
        return CircularArc3d.NormalizeAngle(IsClockWise ? -a : a, StartAngle);
    }

    public double GetLength(double fromParameter, double toParameter) => Radius * Math.Abs(toParameter - fromParameter);

    public void Dispose()
    {
    }
}
