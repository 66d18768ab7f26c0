// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): only the members the plug-in calls.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>Which operands IntersectWith extends beyond their ends.</summary>
public enum Intersect
{
    OnBothOperands,
    ExtendThis,
    ExtendArgument,
    ExtendBoth,
}

/// <summary>A drawn curve (line, arc, circle, polyline).</summary>
public abstract partial class Curve : Entity
{
    public abstract Point3d StartPoint { get; }

    public abstract Point3d EndPoint { get; }

    /// <summary>
    /// The point of the curve nearest to the given point; with <paramref name="extend"/>, lines and
    /// the end line segments of an open polyline run on without end and an arc becomes its circle.
    /// </summary>
    public Point3d GetClosestPointTo(Point3d givenPoint, bool extend)
    {
        List<CurvePiece> pieces = GetPieces(extend, true);
        if (pieces.Count == 0)
        {
            throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput, "The curve is empty.");
        }

        Point3d best = pieces[0].ClosestPoint(givenPoint);
        double bestDistance = best.DistanceTo(givenPoint);
        for (int i = 1; i < pieces.Count; i++)
        {
            Point3d p = pieces[i].ClosestPoint(givenPoint);
            double d = p.DistanceTo(givenPoint);
            if (d < bestDistance)
            {
                best = p;
                bestDistance = d;
            }
        }

        return best;
    }

    /// <summary>First derivative (with respect to the curve parameter) at a point on the curve.</summary>
    public abstract Vector3d GetFirstDerivative(Point3d point);

    /// <summary>
    /// Adds to <paramref name="points"/> the points where this curve and <paramref name="entityPointer"/>
    /// (a curve) cross, both projected onto <paramref name="projectionPlane"/>; the points lie in that
    /// plane. Overlapping collinear lines and coincident circles give no points.
    /// </summary>
    public void IntersectWith(Entity entityPointer, Intersect intersectType, Plane projectionPlane, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
    {
        if (entityPointer is not Curve other || points == null)
        {
            return;
        }

        bool extendThis = intersectType is Intersect.ExtendThis or Intersect.ExtendBoth;
        bool extendOther = intersectType is Intersect.ExtendArgument or Intersect.ExtendBoth;
        CurvePiece.Intersect(GetPieces(extendThis, false), other.GetPieces(extendOther, false), projectionPlane ?? new Plane(), points);
    }

    /// <summary>The line and arc pieces of the curve, in order.</summary>
    /// <param name="extend">Whether the curve runs on past its ends.</param>
    /// <param name="withDegenerate">Whether zero-length pieces are kept (as points).</param>
    internal abstract List<CurvePiece> GetPieces(bool extend, bool withDegenerate);

    /// <summary>X and Y axes of the object coordinate system of a normal.</summary>
    internal static void OcsAxes(Vector3d normal, out Vector3d xAxis, out Vector3d yAxis)
    {
        xAxis = Plane.ArbitraryXAxis(normal);
        yAxis = normal.GetNormal().CrossProduct(xAxis).GetNormal();
    }

    /// <summary>Normal of a plane after a transform; <paramref name="mirrored"/> tells that the transform turns the plane's orientation.</summary>
    internal static Vector3d TransformNormal(Vector3d normal, Matrix3d transform, out bool mirrored, out double scale)
    {
        OcsAxes(normal, out Vector3d x, out Vector3d y);
        Vector3d tx = x.TransformBy(transform);
        Vector3d ty = y.TransformBy(transform);
        Vector3d n = tx.CrossProduct(ty).GetNormal();
        mirrored = transform.Determinant3x3() < 0;
        scale = tx.Length;
        return mirrored ? n.Negate() : n;
    }

    /// <summary>Angle of a point about a center in the object coordinate system of a normal, 0 to 2π.</summary>
    internal static double OcsAngle(Point3d center, Vector3d normal, Point3d point)
    {
        OcsAxes(normal, out Vector3d x, out Vector3d y);
        Vector3d v = center.GetVectorTo(point);
        double a = Math.Atan2(v.DotProduct(y), v.DotProduct(x));
        return a < 0 ? a + (2 * Math.PI) : a;
    }
}
