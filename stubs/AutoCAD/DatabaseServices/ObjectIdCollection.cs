// Stand-in for AutoCAD's .NET API (AutoCAD is the host and cannot be had here).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A list of object ids (usable with collection expressions).</summary>
    public partial class ObjectIdCollection : IEnumerable<ObjectId>, IDisposable
    {
        private readonly List<ObjectId> _ids = new List<ObjectId>();

        public ObjectIdCollection() { }

        public ObjectIdCollection(ObjectId[] values)
        {
            _ids.AddRange(values);
        }

        public int Add(ObjectId value)
        {
            _ids.Add(value);
            return _ids.Count - 1;
        }

        public int Count => _ids.Count;

        public ObjectId this[int index]
        {
            get => _ids[index];
            set => _ids[index] = value;
        }

        public bool Contains(ObjectId value) => _ids.Contains(value);

        public void CopyTo(ObjectId[] array, int index) => _ids.CopyTo(array, index);

        public IEnumerator<ObjectId> GetEnumerator() => _ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }
    }
}
