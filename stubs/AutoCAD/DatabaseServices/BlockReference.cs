// Stand-in for AutoCAD's .NET API (AutoCAD is the host and cannot be had here).
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>An insertion of a block definition: position, rotation about Z and scale.</summary>
    public partial class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
        }

        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1.0);
        public ObjectId BlockTableRecord { get; set; }

        /// <summary>The name of the block definition it inserts.</summary>
        public string Name => (BlockTableRecord.Object as BlockTableRecord)?.Name ?? "";

        /// <summary>Block coordinates to world: less the block origin, scaled, rotated about Z, moved to the position.</summary>
        public Matrix3d BlockTransform
        {
            get
            {
                var origin = (BlockTableRecord.Object as BlockTableRecord)?.Origin ?? Point3d.Origin;
                var scale = new Matrix3d(new double[]
                {
                    ScaleFactors.X, 0, 0, 0,
                    0, ScaleFactors.Y, 0, 0,
                    0, 0, ScaleFactors.Z, 0,
                    0, 0, 0, 1,
                });
                return Matrix3d.Displacement(Position - Point3d.Origin)
                    * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
                    * scale
                    * Matrix3d.Displacement(Point3d.Origin - origin);
            }
        }

        public override void TransformBy(Matrix3d transform)
        {
            var xAxis = new Vector3d(Math.Cos(Rotation) * ScaleFactors.X, Math.Sin(Rotation) * ScaleFactors.X, 0).TransformBy(transform);
            var yAxis = new Vector3d(-Math.Sin(Rotation) * ScaleFactors.Y, Math.Cos(Rotation) * ScaleFactors.Y, 0).TransformBy(transform);
            var zAxis = new Vector3d(0, 0, ScaleFactors.Z).TransformBy(transform);
            Position = Position.TransformBy(transform);
            Rotation = Math.Atan2(xAxis.Y, xAxis.X);
            ScaleFactors = new Scale3d(xAxis.Length, yAxis.Length, zAxis.Length);
        }
    }
}
