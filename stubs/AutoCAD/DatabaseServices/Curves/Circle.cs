// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): only the members the plug-in calls.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// A circle; its parameter is the angle from the X axis of its object coordinate system, and its
/// start and end points lie at angle 0.
/// </summary>
public partial class Circle : Curve
{
    private Vector3d normal = Vector3d.ZAxis;

    public Circle()
    {
    }

    public Circle(Point3d center, Vector3d normal, double radius)
    {
        Center = center;
        this.normal = normal.GetNormal();
        Radius = radius;
    }

    public Point3d Center { get; set; }

    public double Radius { get; set; }

    public Vector3d Normal => normal;

    public override Point3d StartPoint => ToArc().StartPoint;

    public override Point3d EndPoint => StartPoint;

    public override Vector3d GetFirstDerivative(Point3d point) => ToArc().GetTangent(point).Direction * Radius;

    public override void TransformBy(Matrix3d transform)
    {
        normal = TransformNormal(normal, transform, out _, out double scale);
        Center = Center.TransformBy(transform);
        Radius *= scale;
    }

    internal override List<CurvePiece> GetPieces(bool extend, bool withDegenerate) =>
        withDegenerate || Radius > 0 ? [CurvePiece.ForArc(ToArc(), true)] : [];

    private CircularArc3d ToArc()
    {
        OcsAxes(normal, out Vector3d x, out _);
        return new CircularArc3d(Center, normal, x, Radius, 0, 2 * Math.PI);
    }
}
