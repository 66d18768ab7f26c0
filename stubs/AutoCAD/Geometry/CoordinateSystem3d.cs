// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry): only the members the plug-in calls.
namespace Autodesk.AutoCAD.Geometry;

public partial struct CoordinateSystem3d
{
    /// <summary>Origin and X and Y axes; Z is their cross product.</summary>
    public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis)
    {
        Origin = origin;
        Xaxis = xAxis;
        Yaxis = yAxis;
        Zaxis = xAxis.CrossProduct(yAxis);
    }

    public Point3d Origin { get; }

    public Vector3d Xaxis { get; }

    public Vector3d Yaxis { get; }

    public Vector3d Zaxis { get; }
}
