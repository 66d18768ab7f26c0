using Autodesk.AutoCAD.Geometry;
using System;

namespace SeldeDor
{
    /// <summary>
    /// Plane geometry shared by the jigs, and the turning side that mats flip strip by strip.
    /// </summary>
    public static class GeometryUtils
    {
        /// <summary>
        /// Side of the drawing direction on which a mat piece's width lies.
        /// </summary>
        public enum EHandedness
        {
            Right,
            Left
        }

        /// <summary>
        /// The side on which the next mat piece's width lies; Left after InitHandedness.
        /// </summary>
        public static EHandedness Handedness { get; private set; }

        public static void InitHandedness()
        {
            Handedness = EHandedness.Left;
        }

        public static void ChangeHandedness()
        {
            Handedness = Handedness == EHandedness.Right ? EHandedness.Left : EHandedness.Right;
        }

        /// <summary>
        /// The quarter turn from the drawing direction towards the current side: +90 degrees while
        /// Handedness is Left, -90 degrees while it is Right.
        /// </summary>
        public static double NinetyDegreesInRadians()
        {
            return Handedness == EHandedness.Left ? Math.PI / 2 : -Math.PI / 2;
        }

        /// <summary>
        /// The point at the given distance from the base point in the direction of the angle,
        /// measured in radians from the X axis.
        /// </summary>
        public static Point3d GetPolarPoint(Point3d basePoint, double angle, double distance)
        {
            return new Point3d(basePoint.X + distance * Math.Cos(angle), basePoint.Y + distance * Math.Sin(angle), basePoint.Z);
        }

        /// <summary>
        /// True when the point lies on the right of the line running from lineStart to lineEnd.
        /// </summary>
        public static bool IsOnTheRight(Point3d lineStart, Point3d lineEnd, Point3d point)
        {
            return (lineEnd.X - lineStart.X) * (point.Y - lineStart.Y) - (lineEnd.Y - lineStart.Y) * (point.X - lineStart.X) < 0;
        }

        /// <summary>
        /// The tangent-chord angle of an arc: the angle from the tangent at the arc's start to the
        /// chord from start to end, which is half the arc's included angle. Positive when the arc
        /// turns counter-clockwise about the UCS Z axis. The tangent is taken as a line, so either
        /// of its senses gives the same angle.
        /// </summary>
        public static double ComputeAngle(Point3d arcStart, Point3d arcEnd, Vector3d tangent, Matrix3d ucs)
        {
            Vector3d chord = arcStart.GetVectorTo(arcEnd);
            double angle = Math.Atan2(tangent.CrossProduct(chord).DotProduct(ucs.CoordinateSystem3d.Zaxis), tangent.DotProduct(chord));
            if (angle > Math.PI / 2) angle -= Math.PI;
            if (angle <= -Math.PI / 2) angle += Math.PI;
            return angle;
        }
    }
}
