// Stand-in for AutoCAD's .NET API (AutoCAD is the host and cannot be had here).
using System;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>An object of the drawing database.</summary>
    public abstract partial class DBObject : IDisposable
    {
        // Identity (left alone when a transaction restores a snapshot).
        internal ObjectId _id;
        internal bool _disposed;
        // Database state of the object (restored by an aborted transaction).
        internal ObjectId _ownerId;
        internal bool _erased;
        internal ObjectId _extensionDictionary;
        internal bool _writeEnabled;

        public ObjectId ObjectId => _id;
        public ObjectId Id => _id;
        public ObjectId OwnerId => _ownerId;
        public Database Database => _id.Database;
        public Handle Handle => _id.Handle;
        public bool IsErased => _erased;
        public bool IsDisposed => _disposed;
        public bool IsWriteEnabled => _writeEnabled;
        public ObjectId ExtensionDictionary => _extensionDictionary;

        public void Erase() => Erase(true);

        public void Erase(bool erasing)
        {
            _erased = erasing;
        }

        public void UpgradeOpen()
        {
            _writeEnabled = true;
            Transaction.CurrentFor(this)?.NoteOpenedForWrite(this);
        }

        public void DowngradeOpen()
        {
            _writeEnabled = false;
        }

        public void CreateExtensionDictionary()
        {
            if (!_extensionDictionary.IsNull) return;
            var db = Database ?? throw new Autodesk.AutoCAD.Runtime.Exception(
                Autodesk.AutoCAD.Runtime.ErrorStatus.NotInDatabase, "The object is not in a database.");
            var dict = new DBDictionary();
            var id = db.AddObject(dict);
            dict._ownerId = _id;
            _extensionDictionary = id;
        }

        public void Dispose()
        {
            // Objects of the database live as long as the database; only the flag is kept.
            if (_id.IsNull) _disposed = true;
            _writeEnabled = false;
        }

        /// <summary>A copy with its identity reset (no id, no owner, not erased). Subclasses deep-copy their mutable state.</summary>
        public virtual object Clone()
        {
            var copy = (DBObject)MemberwiseClone();
            copy._id = ObjectId.Null;
            copy._ownerId = ObjectId.Null;
            copy._erased = false;
            copy._disposed = false;
            copy._extensionDictionary = ObjectId.Null;
            copy._writeEnabled = true;
            return copy;
        }
    }
}
