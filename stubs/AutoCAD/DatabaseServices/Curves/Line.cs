// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): only the members the plug-in calls.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>A straight line between two points; its parameter is the distance from the start.</summary>
public partial class Line : Curve
{
    private Point3d start;
    private Point3d end;

    public Line()
    {
    }

    public Line(Point3d pointer1, Point3d pointer2)
    {
        start = pointer1;
        end = pointer2;
    }

    public override Point3d StartPoint => start;

    public override Point3d EndPoint => end;

    public double Length => start.DistanceTo(end);

    public override Vector3d GetFirstDerivative(Point3d point) => start.GetVectorTo(end).GetNormal();

    public override void TransformBy(Matrix3d transform)
    {
        start = start.TransformBy(transform);
        end = end.TransformBy(transform);
    }

    internal override List<CurvePiece> GetPieces(bool extend, bool withDegenerate) =>
        withDegenerate || Length > 0 ? [CurvePiece.ForLine(start, end, extend, extend)] : [];
}
