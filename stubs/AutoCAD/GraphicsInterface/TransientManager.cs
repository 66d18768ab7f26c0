// Stand-in for AutoCAD's .NET API (AutoCAD is the host and cannot be had here).
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public enum TransientDrawingMode
    {
        Contrast,
    }

    /// <summary>Temporary graphics; here a list of the entities shown.</summary>
    public partial class TransientManager
    {
        private static readonly TransientManager _current = new TransientManager();
        private readonly List<Entity> _transients = new List<Entity>();

        public static TransientManager CurrentTransientManager => _current;

        public bool AddTransient(Entity drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers)
        {
            if (_transients.Contains(drawable)) return false;
            _transients.Add(drawable);
            return true;
        }

        public bool EraseTransient(Entity drawable, IntegerCollection viewportNumbers) => _transients.Remove(drawable);
    }
}
