// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): only the members the plug-in calls.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// A lightweight polyline: 2D vertices in the object coordinate system of its normal (arbitrary-axis
/// rule, so the world X and Y for the normal Z), each with the bulge of the segment that starts at
/// it. Bulge = tan(included angle / 4); positive runs counterclockwise about the normal, negative
/// clockwise, 0 is straight. Segment i runs from vertex i to vertex i + 1 (the last one back to
/// vertex 0 when closed); the parameter runs from i at vertex i to i + 1 at the segment's end.
/// </summary>
public partial class Polyline : Curve
{
    // Bulges this small are straight segments.
    private const double StraightBulge = 1e-12;

    private List<Vertex> vertices = [];
    private Vector3d normal = Vector3d.ZAxis;
    private double elevation;

    public Polyline()
    {
    }

    public int NumberOfVertices => vertices.Count;

    public bool Closed { get; set; }

    /// <summary>The normal; changing it keeps the vertices' 2D coordinates.</summary>
    public Vector3d Normal
    {
        get => normal;
        set
        {
            if (value.IsZeroLength())
            {
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "The normal cannot be zero.");
            }

            normal = value.GetNormal();
        }
    }

    /// <summary>Sum of the segment lengths (arcs by their arc length).</summary>
    public double Length
    {
        get
        {
            double length = 0;
            for (int i = 0; i < SegmentCount; i++)
            {
                length += SegmentLength(i);
            }

            return length;
        }
    }

    public override Point3d StartPoint => GetPoint3dAt(0);

    /// <summary>The last vertex, or the first when closed.</summary>
    public override Point3d EndPoint => Closed ? GetPoint3dAt(0) : GetPoint3dAt(vertices.Count - 1);

    private int SegmentCount => vertices.Count < 2 ? 0 : Closed ? vertices.Count : vertices.Count - 1;

    public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
    {
        if (index < 0 || index > vertices.Count)
        {
            throw IndexError(index);
        }

        vertices.Insert(index, new Vertex(pt, bulge, startWidth, endWidth));
    }

    public void RemoveVertexAt(int index)
    {
        CheckIndex(index);
        vertices.RemoveAt(index);
    }

    public Point2d GetPoint2dAt(int index)
    {
        CheckIndex(index);
        return vertices[index].Point;
    }

    public Point3d GetPoint3dAt(int index) => To3d(GetPoint2dAt(index));

    public void SetPointAt(int index, Point2d pt)
    {
        CheckIndex(index);
        Vertex v = vertices[index];
        vertices[index] = new Vertex(pt, v.Bulge, v.StartWidth, v.EndWidth);
    }

    public double GetBulgeAt(int index)
    {
        CheckIndex(index);
        return vertices[index].Bulge;
    }

    public void SetBulgeAt(int index, double bulge)
    {
        CheckIndex(index);
        Vertex v = vertices[index];
        vertices[index] = new Vertex(v.Point, bulge, v.StartWidth, v.EndWidth);
    }

    /// <summary>
    /// Point when there is one vertex, Empty when none or when the index names no segment,
    /// Coincident when the segment's ends meet, else Arc or Line by its bulge.
    /// </summary>
    public SegmentType GetSegmentType(int index)
    {
        if (vertices.Count == 1)
        {
            return SegmentType.Point;
        }

        if (index < 0 || index >= SegmentCount)
        {
            return SegmentType.Empty;
        }

        GetSegmentEnds(index, out Point2d start, out Point2d end, out double bulge);
        if (start.GetDistanceTo(end) <= Tolerance.Global.EqualPoint)
        {
            return SegmentType.Coincident;
        }

        return Math.Abs(bulge) <= StraightBulge ? SegmentType.Line : SegmentType.Arc;
    }

    /// <summary>The segment as a line (an arc segment gives its chord).</summary>
    public LineSegment3d GetLineSegmentAt(int index)
    {
        CheckSegment(index);
        GetSegmentEnds(index, out Point2d start, out Point2d end, out _);
        return new LineSegment3d(To3d(start), To3d(end));
    }

    /// <summary>The segment as a 2D line (an arc segment gives its chord).</summary>
    public LineSegment2d GetLineSegment2dAt(int index)
    {
        CheckSegment(index);
        GetSegmentEnds(index, out Point2d start, out Point2d end, out _);
        return new LineSegment2d(start, end);
    }

    /// <summary>
    /// The arc segment, from the segment's start to its end: its normal is the polyline's for a
    /// positive bulge and the opposite for a negative one, and its parameter runs from 0 at the
    /// start to the included angle at the end.
    /// </summary>
    public CircularArc3d GetArcSegmentAt(int index)
    {
        GetArc2d(index, out Point2d start, out Point2d center, out double radius, out double angle);
        Point3d center3d = To3d(center);
        Vector3d arcNormal = angle > 0 ? normal : normal.Negate();
        return new CircularArc3d(center3d, arcNormal, center3d.GetVectorTo(To3d(start)), radius, 0, Math.Abs(angle));
    }

    /// <summary>The arc segment in 2D: parameter from 0 at the start to the included angle, clockwise for a negative bulge.</summary>
    public CircularArc2d GetArcSegment2dAt(int index)
    {
        GetArc2d(index, out Point2d start, out Point2d center, out double radius, out double angle);
        return new CircularArc2d(center, radius, 0, Math.Abs(angle), center.GetVectorTo(start), angle < 0);
    }

    /// <summary>Whether the 2D point (in the polyline's coordinates) lies on the segment, within Tolerance.Global.EqualPoint.</summary>
    public bool OnSegmentAt(int index, Point2d pt2d, double value)
    {
        if (index < 0 || index >= SegmentCount)
        {
            return false;
        }

        Point3d point = To3d(pt2d);
        return SegmentPiece(index, false).ClosestPoint(point).DistanceTo(point) <= Tolerance.Global.EqualPoint;
    }

    /// <summary>
    /// Derivative with respect to the parameter at a point on the polyline: a line segment gives
    /// its end minus its start, an arc segment its unit tangent times radius times included angle.
    /// At a vertex the segment that starts there counts.
    /// </summary>
    public override Vector3d GetFirstDerivative(Point3d point)
    {
        const double onCurve = 1e-6;
        int found = -1;
        double best = double.MaxValue;
        for (int i = 0; i < SegmentCount; i++)
        {
            if (GetSegmentType(i) == SegmentType.Coincident)
            {
                continue;
            }

            CurvePiece piece = SegmentPiece(i, false);
            double d = piece.ClosestPoint(point).DistanceTo(point);
            // A later segment wins a tie unless the point is at its end, so a vertex belongs to
            // the segment that starts there.
            bool tie = Math.Abs(d - best) <= 1e-12;
            if (d < best - 1e-12 || (tie && found >= 0 && piece.EndPoint.DistanceTo(point) > 1e-9 && SegmentPiece(found, false).EndPoint.DistanceTo(point) <= 1e-9))
            {
                found = i;
                best = d;
            }
        }

        if (found < 0 || best > onCurve)
        {
            throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "The point is not on the polyline.");
        }

        CurvePiece segment = SegmentPiece(found, false);
        if (segment.Line != null)
        {
            return segment.Line.Direction;
        }

        CircularArc3d arc = segment.Arc;
        return segment.UnitTangent(point) * (arc.Radius * (arc.EndAngle - arc.StartAngle));
    }

    /// <summary>Adds a Line or an Arc for every segment, in order (a segment of no length gives a Line of no length).</summary>
    public void Explode(DBObjectCollection entitySet)
    {
        for (int i = 0; i < SegmentCount; i++)
        {
            Curve curve;
            if (GetSegmentType(i) == SegmentType.Arc)
            {
                GetArc2d(i, out Point2d start, out Point2d center, out double radius, out double angle);
                GetSegmentEnds(i, out _, out Point2d end, out _);
                Point3d center3d = To3d(center);
                double a1 = OcsAngle(center3d, normal, To3d(start));
                double a2 = OcsAngle(center3d, normal, To3d(end));
                // Arcs run counterclockwise, so a clockwise segment becomes the arc from its end.
                curve = angle > 0 ? new Arc(center3d, normal, radius, a1, a2) : new Arc(center3d, normal, radius, a2, a1);
            }
            else
            {
                GetSegmentEnds(i, out Point2d start, out Point2d end, out _);
                curve = new Line(To3d(start), To3d(end));
            }

            curve.Layer = Layer;
            curve.LineWeight = LineWeight;
            entitySet.Add(curve);
        }
    }

    /// <summary>A copy with its own vertex list.</summary>
    public override object Clone()
    {
        var copy = (Polyline)base.Clone();
        copy.vertices = new List<Vertex>(vertices);
        return copy;
    }

    public override void TransformBy(Matrix3d transform)
    {
        List<Point3d> points = vertices.ConvertAll(v => To3d(v.Point).TransformBy(transform));
        Point3d onPlane = (Point3d.Origin + (normal * elevation)).TransformBy(transform);
        normal = TransformNormal(normal, transform, out bool mirrored, out double scale);
        OcsAxes(normal, out Vector3d x, out Vector3d y);
        elevation = (points.Count > 0 ? points[0] : onPlane).GetVectorTo(Point3d.Origin).Negate().DotProduct(normal);
        for (int i = 0; i < vertices.Count; i++)
        {
            Vector3d p = Point3d.Origin.GetVectorTo(points[i]);
            Vertex v = vertices[i];
            vertices[i] = new Vertex(
                new Point2d(p.DotProduct(x), p.DotProduct(y)),
                mirrored ? -v.Bulge : v.Bulge,
                v.StartWidth * scale,
                v.EndWidth * scale);
        }
    }

    internal override List<CurvePiece> GetPieces(bool extend, bool withDegenerate)
    {
        List<CurvePiece> pieces = [];
        int count = SegmentCount;
        for (int i = 0; i < count; i++)
        {
            if (withDegenerate || GetSegmentType(i) != SegmentType.Coincident)
            {
                // Extended, an open polyline's first and last line segments run on past its ends.
                bool extendStart = extend && !Closed && i == 0;
                bool extendEnd = extend && !Closed && i == count - 1;
                pieces.Add(SegmentPiece(i, extendStart, extendEnd));
            }
        }

        if (pieces.Count == 0 && withDegenerate && vertices.Count > 0)
        {
            Point3d p = GetPoint3dAt(0);
            pieces.Add(CurvePiece.ForLine(p, p, false, false));
        }

        return pieces;
    }

    private static Autodesk.AutoCAD.Runtime.Exception IndexError(int index) =>
        new(ErrorStatus.InvalidInput, $"Vertex index {index} is out of range.");

    private void CheckIndex(int index)
    {
        if (index < 0 || index >= vertices.Count)
        {
            throw IndexError(index);
        }
    }

    private void CheckSegment(int index)
    {
        if (index < 0 || index >= SegmentCount)
        {
            throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, $"Segment index {index} is out of range.");
        }
    }

    private Point3d To3d(Point2d p)
    {
        OcsAxes(normal, out Vector3d x, out Vector3d y);
        return Point3d.Origin + (x * p.X) + (y * p.Y) + (normal * elevation);
    }

    private void GetSegmentEnds(int index, out Point2d start, out Point2d end, out double bulge)
    {
        start = vertices[index].Point;
        end = vertices[(index + 1) % vertices.Count].Point;
        bulge = vertices[index].Bulge;
    }

    /// <summary>Start, center, radius and signed included angle (positive counterclockwise) of an arc segment.</summary>
    private void GetArc2d(int index, out Point2d start, out Point2d center, out double radius, out double angle)
    {
        if (GetSegmentType(index) != SegmentType.Arc)
        {
            throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, $"Segment {index} is not an arc.");
        }

        GetSegmentEnds(index, out start, out Point2d end, out double bulge);
        Vector2d chord = start.GetVectorTo(end);
        angle = 4 * Math.Atan(bulge);
        radius = chord.Length / (2 * Math.Sin(Math.Abs(angle) / 2));
        // The center lies off the chord's middle, to the left of the chord for a positive bulge
        // under a half circle, by chord * (1 - b²) / (4b).
        Vector2d left = new(-chord.Y, chord.X);
        Point2d middle = start + (chord * 0.5);
        center = middle + (left * ((1 - (bulge * bulge)) / (4 * bulge)));
    }

    private double SegmentLength(int index)
    {
        switch (GetSegmentType(index))
        {
            case SegmentType.Arc:
                GetArc2d(index, out _, out _, out double radius, out double angle);
                return radius * Math.Abs(angle);
            case SegmentType.Line:
                GetSegmentEnds(index, out Point2d start, out Point2d end, out _);
                return start.GetDistanceTo(end);
            default:
                return 0;
        }
    }

    private CurvePiece SegmentPiece(int index, bool extend) => SegmentPiece(index, extend, extend);

    private CurvePiece SegmentPiece(int index, bool extendStart, bool extendEnd)
    {
        if (GetSegmentType(index) == SegmentType.Arc)
        {
            return CurvePiece.ForArc(GetArcSegmentAt(index), false);
        }

        GetSegmentEnds(index, out Point2d start, out Point2d end, out _);
        return CurvePiece.ForLine(To3d(start), To3d(end), extendStart, extendEnd);
    }

    private readonly struct Vertex
    {
        public Vertex(Point2d point, double bulge, double startWidth, double endWidth)
        {
            Point = point;
            Bulge = bulge;
            StartWidth = startWidth;
            EndWidth = endWidth;
        }

        public Point2d Point { get; }

        public double Bulge { get; }

        public double StartWidth { get; }

        public double EndWidth { get; }
    }
}
