// Stand-in for AutoCAD's .NET API (AutoCAD is the host and cannot be had here).
namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>Line weights.</summary>
    public enum LineWeight
    {
        ByLayer,
        LineWeight020,
    }
}
