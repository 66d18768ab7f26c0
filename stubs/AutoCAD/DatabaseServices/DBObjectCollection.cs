// Stand-in for AutoCAD's .NET API (AutoCAD is the host and cannot be had here).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A list of database objects (not necessarily in a database).</summary>
    public partial class DBObjectCollection : IEnumerable<DBObject>, IDisposable
    {
        private readonly List<DBObject> _items = new List<DBObject>();

        public int Add(DBObject value)
        {
            _items.Add(value);
            return _items.Count - 1;
        }

        public int Count => _items.Count;

        public DBObject this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public IEnumerator<DBObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

        public void Dispose() { }
    }
}
