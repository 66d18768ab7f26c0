// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): only the members the plug-in calls.
namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>Kind of a polyline segment.</summary>
public enum SegmentType
{
    Line,
    Arc,
    Coincident,
    Point,
    Empty,
}
