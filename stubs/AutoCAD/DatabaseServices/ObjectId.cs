// Stand-in for AutoCAD's .NET API (AutoCAD is the host and cannot be had here).
using System;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>The id of an object in a database: the database and the object's handle.</summary>
    public struct ObjectId : IEquatable<ObjectId>
    {
        private readonly Database _database;
        private readonly long _handle;

        internal ObjectId(Database database, long handle)
        {
            _database = database;
            _handle = handle;
        }

        public static ObjectId Null => default;
        public bool IsNull => _database == null;
        public bool IsValid => _database != null && _database.HasObject(_handle);
        public bool IsErased => IsValid && _database.ObjectOf(_handle)._erased;
        public Handle Handle => new Handle(_handle);
        public Database Database => _database;

        internal DBObject Object => _database?.ObjectOf(_handle);

        public bool Equals(ObjectId other) => ReferenceEquals(_database, other._database) && _handle == other._handle;
        public override bool Equals(object obj) => obj is ObjectId other && Equals(other);
        public override int GetHashCode() => _handle.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        /// <summary>
        /// Here the number in parentheses is the handle in decimal, or 0 for a null id; AutoCAD's
        /// ObjectId puts its runtime old id there instead, which is not the object's handle.
        /// </summary>
        public override string ToString() => IsNull ? "(0)" : "(" + _handle + ")";
    }

    /// <summary>The handle of an object: a number unique in its database.</summary>
    public struct Handle : IEquatable<Handle>
    {
        private readonly long _value;

        public Handle(long value) { _value = value; }

        public long Value => _value;

        public bool Equals(Handle other) => _value == other._value;
        public override bool Equals(object obj) => obj is Handle other && Equals(other);
        public override int GetHashCode() => _value.GetHashCode();
        public static bool operator ==(Handle a, Handle b) => a._value == b._value;
        public static bool operator !=(Handle a, Handle b) => a._value != b._value;
        public override string ToString() => _value.ToString("X");
    }
}
