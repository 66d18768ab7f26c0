// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): only the members the plug-in calls.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// A circular arc running counterclockwise about its normal from StartAngle to EndAngle. The
/// angles (radians, kept in 0 to 2π) are measured from the X axis of the object coordinate system
/// of the normal (arbitrary-axis rule: the world X axis for the normal Z). Equal angles give an arc
/// of no length. Its parameter is the angle.
/// </summary>
public partial class Arc : Curve
{
    private Vector3d normal = Vector3d.ZAxis;
    private double startAngle;
    private double endAngle;

    public Arc()
    {
    }

    public Arc(Point3d center, double radius, double startAngle, double endAngle)
        : this(center, Vector3d.ZAxis, radius, startAngle, endAngle)
    {
    }

    public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
    {
        Center = center;
        this.normal = normal.GetNormal();
        Radius = radius;
        this.startAngle = Normalize(startAngle);
        this.endAngle = Normalize(endAngle);
    }

    public Point3d Center { get; private set; }

    public Vector3d Normal => normal;

    public double Radius { get; private set; }

    public double StartAngle => startAngle;

    public double EndAngle => endAngle;

    public override Point3d StartPoint => ToArc().StartPoint;

    public override Point3d EndPoint => ToArc().EndPoint;

    public override Vector3d GetFirstDerivative(Point3d point) => ToArc().GetTangent(point).Direction * Radius;

    public override void TransformBy(Matrix3d transform)
    {
        Point3d s = StartPoint.TransformBy(transform);
        Point3d e = EndPoint.TransformBy(transform);
        normal = TransformNormal(normal, transform, out bool mirrored, out double scale);
        Center = Center.TransformBy(transform);
        Radius *= scale;
        // A mirror turns the arc's direction, so its ends change places.
        startAngle = OcsAngle(Center, normal, mirrored ? e : s);
        endAngle = OcsAngle(Center, normal, mirrored ? s : e);
    }

    internal override List<CurvePiece> GetPieces(bool extend, bool withDegenerate) =>
        withDegenerate || Radius > 0 ? [CurvePiece.ForArc(ToArc(), extend)] : [];

    /// <summary>The arc as a geometric arc whose parameter is the same angle.</summary>
    internal CircularArc3d ToArc()
    {
        OcsAxes(normal, out Vector3d x, out _);
        return new CircularArc3d(Center, normal, x, Radius, startAngle, endAngle);
    }

    private static double Normalize(double angle)
    {
        double a = angle % (2 * Math.PI);
        return a < 0 ? a + (2 * Math.PI) : a;
    }
}
