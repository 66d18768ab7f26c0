// Stand-in for AutoCAD's .NET API (AutoCAD is the host and cannot be had here).
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A single line of text.</summary>
    public partial class DBText : Entity
    {
        public Point3d Position { get; set; }
        public double Height { get; set; } = 0.2;
        public string TextString { get; set; } = "";
        public double Rotation { get; set; }

        public override void TransformBy(Matrix3d transform)
        {
            var direction = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(transform);
            var up = new Vector3d(-Math.Sin(Rotation), Math.Cos(Rotation), 0).TransformBy(transform);
            Position = Position.TransformBy(transform);
            Rotation = Math.Atan2(direction.Y, direction.X);
            Height *= up.Length;
        }
    }
}
