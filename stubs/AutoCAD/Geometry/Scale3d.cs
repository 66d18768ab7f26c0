// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry): only the members the plug-in calls.
namespace Autodesk.AutoCAD.Geometry;

public partial struct Scale3d
{
    public Scale3d(double factor)
        : this(factor, factor, factor)
    {
    }

    public Scale3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }

    public double Y { get; }

    public double Z { get; }
}
