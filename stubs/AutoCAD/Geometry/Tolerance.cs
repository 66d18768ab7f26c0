// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry): only the members the plug-in calls.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>Comparison tolerances; Global holds AutoCAD's defaults (vectors 1e-12, points 1e-10).</summary>
public partial struct Tolerance
{
    public Tolerance(double equalVector, double equalPoint)
    {
        EqualVector = equalVector;
        EqualPoint = equalPoint;
    }

    public static Tolerance Global { get; set; } = new Tolerance(1e-12, 1e-10);

    public double EqualVector { get; }

    public double EqualPoint { get; }
}
