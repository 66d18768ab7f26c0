// Stand-in for AutoCAD's .NET API (AutoCAD is the host and cannot be had here).
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A drawn object.</summary>
    public abstract partial class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public ObjectId BlockId => _ownerId;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;

        public virtual void TransformBy(Matrix3d transform) { }

        public void SetDatabaseDefaults()
        {
            Layer = "0";
            LineWeight = LineWeight.ByLayer;
        }
    }
}
