// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): helper of the curve entities
// (closest points and intersections of line and arc pieces); not a type of AutoCAD's.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>A line or arc piece of a curve, with how far it runs on past its ends.</summary>
internal sealed partial class CurvePiece
{
    private CurvePiece(LineSegment3d line, CircularArc3d arc, bool extendStart, bool extendEnd)
    {
        Line = line;
        Arc = arc;
        ExtendStart = extendStart;
        ExtendEnd = extendEnd;
    }

    /// <summary>The piece when it is a line; else null.</summary>
    public LineSegment3d Line { get; }

    /// <summary>The piece when it is an arc; else null.</summary>
    public CircularArc3d Arc { get; }

    /// <summary>For a line: it runs on before its start. For an arc: it is its whole circle.</summary>
    public bool ExtendStart { get; }

    /// <summary>For a line: it runs on after its end. For an arc: it is its whole circle.</summary>
    public bool ExtendEnd { get; }

    public Point3d StartPoint => Line?.StartPoint ?? Arc.StartPoint;

    public Point3d EndPoint => Line?.EndPoint ?? Arc.EndPoint;

    public static CurvePiece ForLine(Point3d start, Point3d end, bool extendStart, bool extendEnd) =>
        new(new LineSegment3d(start, end), null, extendStart, extendEnd);

    public static CurvePiece ForArc(CircularArc3d arc, bool wholeCircle) => new(null, arc, wholeCircle, wholeCircle);

    public Point3d ClosestPoint(Point3d point)
    {
        if (Line != null)
        {
            double t = Line.GetParameterOf(point);
            if (!ExtendStart && t < 0)
            {
                t = 0;
            }

            if (!ExtendEnd && t > 1)
            {
                t = 1;
            }

            return Line.EvaluatePoint(t);
        }

        double a = Arc.GetParameterOf(point);
        if (ExtendStart || ExtendEnd || (a >= Arc.StartAngle && a <= Arc.EndAngle))
        {
            return Arc.EvaluatePoint(a);
        }

        Point3d s = Arc.StartPoint, e = Arc.EndPoint;
        return s.DistanceTo(point) <= e.DistanceTo(point) ? s : e;
    }

    /// <summary>Unit direction in which the piece runs at a point on it.</summary>
    public Vector3d UnitTangent(Point3d point) =>
        Line != null ? Line.Direction.GetNormal() : Arc.GetTangent(point).Direction;

    /// <summary>Adds the crossings of two lists of pieces, projected onto the plane, without repeats.</summary>
    public static void Intersect(List<CurvePiece> first, List<CurvePiece> second, Plane plane, Point3dCollection points)
    {
        plane.GetAxes(out Point3d origin, out Vector3d xAxis, out Vector3d yAxis);
        List<Flat> a = first.ConvertAll(p => new Flat(p, plane, origin, xAxis, yAxis));
        List<Flat> b = second.ConvertAll(p => new Flat(p, plane, origin, xAxis, yAxis));
        double tol = Tolerance.Global.EqualPoint;
        foreach (Flat p in a)
        {
            foreach (Flat q in b)
            {
                foreach (Point2d hit in Crossings(p, q))
                {
                    if (!p.Contains(hit) || !q.Contains(hit))
                    {
                        continue;
                    }

                    Point3d lifted = origin + (xAxis * hit.X) + (yAxis * hit.Y);
                    bool seen = false;
                    foreach (Point3d old in points)
                    {
                        seen |= old.DistanceTo(lifted) <= tol * 10;
                    }

                    if (!seen)
                    {
                        points.Add(lifted);
                    }
                }
            }
        }
    }

    private static IEnumerable<Point2d> Crossings(Flat p, Flat q)
    {
        if (!p.IsArc && !q.IsArc)
        {
            return LineLine(p, q);
        }

        if (p.IsArc && q.IsArc)
        {
            return CircleCircle(p, q);
        }

        return p.IsArc ? LineCircle(q, p) : LineCircle(p, q);
    }

    private static IEnumerable<Point2d> LineLine(Flat p, Flat q)
    {
        Vector2d d1 = p.Start.GetVectorTo(p.End);
        Vector2d d2 = q.Start.GetVectorTo(q.End);
        double den = Cross(d1, d2);
        if (Math.Abs(den) <= 1e-12 * d1.Length * d2.Length || d1.Length == 0 || d2.Length == 0)
        {
            yield break;
        }

        double t = Cross(p.Start.GetVectorTo(q.Start), d2) / den;
        yield return p.Start + (d1 * t);
    }

    private static IEnumerable<Point2d> LineCircle(Flat line, Flat circle)
    {
        Vector2d d = line.Start.GetVectorTo(line.End);
        double len = d.Length;
        if (len == 0)
        {
            yield break;
        }

        Vector2d u = d * (1 / len);
        double t = line.Start.GetVectorTo(circle.Center).DotProduct(u);
        Point2d foot = line.Start + (u * t);
        double h = foot.GetDistanceTo(circle.Center);
        double tol = Tolerance.Global.EqualPoint;
        if (h > circle.Radius + tol)
        {
            yield break;
        }

        if (Math.Abs(h - circle.Radius) <= tol)
        {
            yield return foot;
            yield break;
        }

        double s = Math.Sqrt((circle.Radius * circle.Radius) - (h * h));
        yield return foot - (u * s);
        yield return foot + (u * s);
    }

    private static IEnumerable<Point2d> CircleCircle(Flat p, Flat q)
    {
        double d = p.Center.GetDistanceTo(q.Center);
        double tol = Tolerance.Global.EqualPoint;
        if (d <= tol || d > p.Radius + q.Radius + tol || d < Math.Abs(p.Radius - q.Radius) - tol)
        {
            yield break;
        }

        Vector2d u = p.Center.GetVectorTo(q.Center) * (1 / d);
        double a = ((p.Radius * p.Radius) - (q.Radius * q.Radius) + (d * d)) / (2 * d);
        double h2 = (p.Radius * p.Radius) - (a * a);
        Point2d mid = p.Center + (u * a);
        if (h2 <= tol * tol)
        {
            yield return mid;
            yield break;
        }

        double h = Math.Sqrt(h2);
        Vector2d n = new(-u.Y, u.X);
        yield return mid + (n * h);
        yield return mid - (n * h);
    }

    private static double Cross(Vector2d a, Vector2d b) => (a.X * b.Y) - (a.Y * b.X);

    /// <summary>A piece projected onto a plane, in the plane's 2D coordinates.</summary>
    private sealed class Flat
    {
        private readonly bool extendStart;
        private readonly bool extendEnd;
        private readonly double startAngle;
        private readonly double sweep;

        public Flat(CurvePiece piece, Plane plane, Point3d origin, Vector3d xAxis, Vector3d yAxis)
        {
            Point2d To2d(Point3d p)
            {
                Vector3d v = origin.GetVectorTo(p);
                return new Point2d(v.DotProduct(xAxis), v.DotProduct(yAxis));
            }

            extendStart = piece.ExtendStart;
            extendEnd = piece.ExtendEnd;
            Start = To2d(piece.StartPoint);
            End = To2d(piece.EndPoint);
            if (piece.Arc != null)
            {
                IsArc = true;
                Center = To2d(piece.Arc.Center);
                Radius = piece.Arc.Radius;
                startAngle = Center.GetVectorTo(Start).Angle;
                // Seen from the plane's side the arc runs counterclockwise when the normals agree.
                double side = piece.Arc.Normal.DotProduct(plane.Normal) < 0 ? -1 : 1;
                sweep = side * (piece.Arc.EndAngle - piece.Arc.StartAngle);
            }
        }

        public bool IsArc { get; }

        public Point2d Start { get; }

        public Point2d End { get; }

        public Point2d Center { get; }

        public double Radius { get; }

        /// <summary>Whether a point on the piece's line or circle lies within the piece.</summary>
        public bool Contains(Point2d point)
        {
            double tol = Tolerance.Global.EqualPoint;
            if (!IsArc)
            {
                Vector2d d = Start.GetVectorTo(End);
                double len = d.Length;
                double t = Start.GetVectorTo(point).DotProduct(d) / (len * len);
                double tolT = tol / len;
                return (extendStart || t >= -tolT) && (extendEnd || t <= 1 + tolT);
            }

            if (extendStart || extendEnd || point.GetDistanceTo(Start) <= tol || point.GetDistanceTo(End) <= tol)
            {
                return true;
            }

            const double twoPi = 2 * Math.PI;
            double a = Center.GetVectorTo(point).Angle;
            double along = sweep >= 0 ? a - startAngle : startAngle - a;
            along %= twoPi;
            if (along < 0)
            {
                along += twoPi;
            }

            return along <= Math.Abs(sweep);
        }
    }
}
