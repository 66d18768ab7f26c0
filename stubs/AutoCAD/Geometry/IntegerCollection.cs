// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry): only the members the plug-in calls.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry;

/// <summary>A list of integers; usable with collection expressions (<c>IntegerCollection c = [];</c>).</summary>
public partial class IntegerCollection : IEnumerable<int>
{
    private readonly List<int> items = [];

    public IntegerCollection()
    {
    }

    public int Count => items.Count;

    public int this[int index]
    {
        get => items[index];
        set => items[index] = value;
    }

    public int Add(int value)
    {
        items.Add(value);
        return items.Count - 1;
    }

    public IEnumerator<int> GetEnumerator() => items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
