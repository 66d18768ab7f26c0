// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry): only the members the plug-in calls.
using System;

namespace Autodesk.AutoCAD.Geometry;

/// <summary>
/// A circular arc running counterclockwise about its normal from StartAngle to EndAngle. Its
/// parameter is the angle (radians) from the reference vector about the normal, so the arc runs
/// from parameter StartAngle to EndAngle and the length between two parameters is radius times
/// their difference. Arcs built through three points, and the arc segments a Polyline gives, have
/// their reference vector pointing at the start point, so they run from parameter 0.
/// </summary>
public partial class CircularArc3d : IDisposable
{
    private const double TwoPi = 2 * Math.PI;

    public CircularArc3d(Point3d center, Vector3d normal, Vector3d referenceVector, double radius, double startAngle, double endAngle)
    {
        if (normal.IsZeroLength())
        {
            throw new ArgumentException("The normal of an arc cannot be zero.", nameof(normal));
        }

        Center = center;
        Normal = normal.GetNormal();
        // The reference vector is taken in the arc's plane.
        Vector3d r = referenceVector - (Normal * referenceVector.DotProduct(Normal));
        ReferenceVector = r.IsZeroLength() ? Plane.ArbitraryXAxis(Normal) : r.GetNormal();
        Radius = radius;
        StartAngle = startAngle;
        // The arc runs forward from the start angle, so a smaller end angle means one turn later.
        while (endAngle < startAngle)
        {
            endAngle += TwoPi;
        }

        EndAngle = endAngle;
    }

    /// <summary>The arc from <paramref name="startPoint"/> through <paramref name="pointOnArc"/> to <paramref name="endPoint"/>.</summary>
    public CircularArc3d(Point3d startPoint, Point3d pointOnArc, Point3d endPoint)
    {
        Vector3d a = startPoint.GetVectorTo(pointOnArc);
        Vector3d b = pointOnArc.GetVectorTo(endPoint);
        Vector3d n = a.CrossProduct(b);
        if (n.Length <= Tolerance.Global.EqualVector * Math.Max(1.0, a.Length * b.Length))
        {
            throw new ArgumentException("The three points are collinear or coincident.");
        }

        Normal = n.GetNormal();
        // Circumcenter of the triangle, from the start point.
        Vector3d u = startPoint.GetVectorTo(pointOnArc);
        Vector3d w = startPoint.GetVectorTo(endPoint);
        Vector3d uxw = u.CrossProduct(w);
        Vector3d toCenter = ((w.CrossProduct(uxw) * u.DotProduct(u)) + (uxw.CrossProduct(u) * w.DotProduct(w)))
            / (2 * uxw.DotProduct(uxw));
        Center = startPoint + toCenter;
        Radius = toCenter.Length;
        ReferenceVector = toCenter.Negate().GetNormal();
        StartAngle = 0;
        double end = AngleOf(endPoint);
        EndAngle = end <= 0 ? end + TwoPi : end;
    }

    public Point3d Center { get; }

    public Vector3d Normal { get; }

    public Vector3d ReferenceVector { get; }

    public double Radius { get; }

    public double StartAngle { get; }

    public double EndAngle { get; }

    public Point3d StartPoint => EvaluatePoint(StartAngle);

    public Point3d EndPoint => EvaluatePoint(EndAngle);

    public Point3d EvaluatePoint(double parameter)
    {
        Vector3d y = Normal.CrossProduct(ReferenceVector);
        return Center + (ReferenceVector * (Radius * Math.Cos(parameter))) + (y * (Radius * Math.Sin(parameter)));
    }

    /// <summary>
    /// Parameter of the point (or of its projection onto the arc's circle), between StartAngle and
    /// StartAngle + 2π; a point a hair before the start gives a hair less than StartAngle.
    /// </summary>
    public double GetParameterOf(Point3d point) => NormalizeAngle(AngleOf(point), StartAngle);

    /// <summary>Arc length between two parameters.</summary>
    public double GetLength(double fromParameter, double toParameter, double tolerance) =>
        Radius * Math.Abs(toParameter - fromParameter);

    /// <summary>The parameter <paramref name="length"/> away from <paramref name="startParameter"/> along the arc.</summary>
    public double GetParameterAtLength(double startParameter, double length, bool forward, double tolerance) =>
        Radius == 0 ? startParameter : startParameter + ((forward ? length : -length) / Radius);

    /// <summary>The tangent line at the point, directed the way the arc runs (unit direction).</summary>
    public Line3d GetTangent(Point3d point)
    {
        double parameter = GetParameterOf(point);
        Point3d onArc = EvaluatePoint(parameter);
        return new Line3d(onArc, Normal.CrossProduct(Center.GetVectorTo(onArc)));
    }

    public void Dispose()
    {
    }

    /// <summary>An angle brought into [start, start + 2π), with a hair before start kept below it.</summary>
    internal static double NormalizeAngle(double angle, double start)
    {
        double r = (angle - start) % TwoPi;
        if (r < 0)
        {
            r += TwoPi;
        }

        if (r > TwoPi - 1e-9)
        {
            r -= TwoPi;
        }

        return start + r;
    }

    private double AngleOf(Point3d point)
    {
        Vector3d v = Center.GetVectorTo(point);
        Vector3d y = Normal.CrossProduct(ReferenceVector);
        return Math.Atan2(v.DotProduct(y), v.DotProduct(ReferenceVector));
    }
}
