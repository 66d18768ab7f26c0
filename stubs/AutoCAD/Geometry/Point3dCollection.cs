// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry): only the members the plug-in calls.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry;

public partial class Point3dCollection : IEnumerable<Point3d>
{
    private readonly List<Point3d> items = [];

    public int Count => items.Count;

    public Point3d this[int index]
    {
        get => items[index];
        set => items[index] = value;
    }

    public int Add(Point3d point)
    {
        items.Add(point);
        return items.Count - 1;
    }

    public void Clear() => items.Clear();

    public IEnumerator<Point3d> GetEnumerator() => items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
