// Stand-in for AutoCAD's .NET API (AutoCAD is the host and cannot be had here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A dictionary of objects by key (an extension dictionary, for one).</summary>
    public partial class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        /// <summary>
        /// Holds dictionary entries as an ordered list of key and id pairs, matched without regard
        /// to case and skipping erased objects, and keeps Xrecord data and typed values in plain
        /// managed lists that are copied on each get and set.
        /// </summary>
        private List<KeyValuePair<string, ObjectId>> _entries = new List<KeyValuePair<string, ObjectId>>();

        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            var db = Database ?? throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NotInDatabase, "The dictionary is not in a database.");
            var id = db.AddObject(newValue);
            newValue._ownerId = ObjectId;
            int index = IndexOf(searchKey);
            if (index >= 0)
            {
                var old = _entries[index].Value;
                if (old != id && old.Object != null) old.Object._erased = true;
                _entries[index] = new KeyValuePair<string, ObjectId>(searchKey, id);
            }
            else
            {
                _entries.Add(new KeyValuePair<string, ObjectId>(searchKey, id));
            }

            return id;
        }

        public ObjectId GetAt(string entryName)
        {
            int index = IndexOf(entryName);
            if (index < 0) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.KeyNotFound, "Key not found: " + entryName);
            return _entries[index].Value;
        }

        public bool Contains(string entryName) => IndexOf(entryName) >= 0;

        public int Count => Live().Count();

        private IEnumerable<KeyValuePair<string, ObjectId>> Live() => _entries.Where(e => !e.Value.IsErased);

        private int IndexOf(string key) => _entries.FindIndex(e => !e.Value.IsErased && string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));

        public IEnumerator<DBDictionaryEntry> GetEnumerator() => Live().Select(e => new DBDictionaryEntry(e.Key, e.Value)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override void RemoveMember(ObjectId id) => _entries.RemoveAll(e => e.Value == id);

        public override object Clone()
        {
            var copy = (DBDictionary)base.Clone();
            copy._entries = new List<KeyValuePair<string, ObjectId>>(_entries);
            return copy;
        }
    }

    /// <summary>An entry of a dictionary: key and object id.</summary>
    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }
        public ObjectId Value { get; }
    }

    /// <summary>A record of typed values.</summary>
    public partial class Xrecord : DBObject
    {
        private ResultBuffer _data;

        public ResultBuffer Data
        {
            get => _data == null ? null : new ResultBuffer(_data.AsArray());
            set => _data = value == null ? null : new ResultBuffer(value.AsArray());
        }

        public override object Clone()
        {
            var copy = (Xrecord)base.Clone();
            copy._data = _data == null ? null : new ResultBuffer(_data.AsArray());
            return copy;
        }
    }

    /// <summary>A list of typed values.</summary>
    public partial class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        private readonly List<TypedValue> _values = new List<TypedValue>();

        public ResultBuffer() { }

        public ResultBuffer(params TypedValue[] values)
        {
            _values.AddRange(values);
        }

        public void Add(TypedValue value) => _values.Add(value);

        public TypedValue[] AsArray() => _values.ToArray();

        public IEnumerator<TypedValue> GetEnumerator() => _values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Does nothing in this stub, unlike AutoCAD, whose result buffer wraps an unmanaged chain
        /// that Dispose frees.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>A value with its DXF group code.</summary>
    public struct TypedValue : IEquatable<TypedValue>
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        public TypedValue(int typeCode)
        {
            TypeCode = (short)typeCode;
            Value = null;
        }

        public short TypeCode { get; }
        public object Value { get; }

        public bool Equals(TypedValue other) => TypeCode == other.TypeCode && Equals(Value, other.Value);
        public override bool Equals(object obj) => obj is TypedValue other && Equals(other);
        public override int GetHashCode() => TypeCode ^ (Value?.GetHashCode() ?? 0);
        public override string ToString() => "(" + TypeCode + "," + Value + ")";
    }

    /// <summary>DXF group codes.</summary>
    public enum DxfCode
    {
        /// <summary>
        /// Only two group codes are defined in this stub, while AutoCAD's DxfCode has many more.
        /// </summary>
        Text = 1,
        LayerName = 8,
    }
}
