// Stand-in for AutoCAD's .NET API (AutoCAD is the host and cannot be had here).
using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead,
        ForWrite,
    }

    /// <summary>
    /// A transaction: Commit keeps the changes; Abort, or Dispose without Commit, restores each
    /// object opened for write from the snapshot taken when it was first opened so, and takes out
    /// the objects added meanwhile.
    /// </summary>
    public partial class Transaction : IDisposable
    {
        private sealed class Snapshot
        {
            public DBObject Copy;
            public ObjectId OwnerId;
            public bool Erased;
            public ObjectId ExtensionDictionary;
        }

        private readonly TransactionManager _manager;
        private readonly Dictionary<DBObject, Snapshot> _snapshots = new Dictionary<DBObject, Snapshot>();
        private readonly List<DBObject> _added = new List<DBObject>();
        private bool _ended;

        internal Transaction(TransactionManager manager)
        {
            _manager = manager;
        }

        /// <summary>The innermost active transaction of the database of the object.</summary>
        internal static Transaction CurrentFor(DBObject obj) => obj.Database?.TransactionManager.TopTransaction;

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);

        /// <summary>
        /// This stub ignores forceOpenOnLockedLayer and never checks layer locks. AutoCAD refuses
        /// to open an entity on a locked layer for write unless that flag is true.
        /// </summary>
        public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (_ended) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NoActiveTransactions, "The transaction has ended.");
            if (id.IsNull) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NullObjectId, "Null object id.");
            var obj = id.Object ?? throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidObjectId, "Invalid object id " + id + ".");
            if (obj._erased && !openErased) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.WasErased, "The object was erased.");
            if (mode == OpenMode.ForWrite)
            {
                NoteOpenedForWrite(obj);
                obj._writeEnabled = true;
            }
            else if (!_snapshots.ContainsKey(obj) && !_added.Contains(obj))
            {
                obj._writeEnabled = false;
            }

            return obj;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj._id.IsNull) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NotInDatabase, "The object is not in a database.");
            if (add) NoteAdded(obj);
        }

        public void Commit()
        {
            if (_ended) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NoActiveTransactions, "The transaction has ended.");
            var outer = _manager.OuterOf(this);
            if (outer != null)
            {
                // The outer transaction keeps the older snapshot where it has one.
                foreach (var pair in _snapshots)
                {
                    if (!outer._snapshots.ContainsKey(pair.Key)) outer._snapshots[pair.Key] = pair.Value;
                }

                foreach (var obj in _added) outer.NoteAdded(obj);
            }

            End();
        }

        public void Abort()
        {
            if (_ended) return;
            foreach (var pair in _snapshots) Restore(pair.Key, pair.Value);
            for (int i = _added.Count - 1; i >= 0; i--)
            {
                var obj = _added[i];
                obj.Database?.RemoveObject(obj);
            }

            End();
        }

        public void Dispose()
        {
            if (!_ended) Abort();
        }

        internal void NoteOpenedForWrite(DBObject obj)
        {
            if (_snapshots.ContainsKey(obj) || _added.Contains(obj)) return;
            _snapshots[obj] = new Snapshot
            {
                Copy = (DBObject)obj.Clone(),
                OwnerId = obj._ownerId,
                Erased = obj._erased,
                ExtensionDictionary = obj._extensionDictionary,
            };
        }

        internal void NoteAdded(DBObject obj)
        {
            if (!_added.Contains(obj)) _added.Add(obj);
        }

        private void End()
        {
            _ended = true;
            foreach (var obj in _snapshots.Keys) obj._writeEnabled = false;
            _manager.Remove(this);
        }

        /// <summary>Copies the object's own state back from the snapshot; the identity stays.</summary>
        private static void Restore(DBObject obj, Snapshot snapshot)
        {
            for (var type = obj.GetType(); type != null && type != typeof(DBObject); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(obj, field.GetValue(snapshot.Copy));
                }
            }

            obj._ownerId = snapshot.OwnerId;
            obj._erased = snapshot.Erased;
            obj._extensionDictionary = snapshot.ExtensionDictionary;
            obj._writeEnabled = false;
        }
    }

    /// <summary>A transaction that opens and closes objects one by one; the same here.</summary>
    public partial class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(TransactionManager manager) : base(manager) { }
    }

    /// <summary>The transactions of one database; nested transactions allowed.</summary>
    public partial class TransactionManager
    {
        private readonly List<Transaction> _stack = new List<Transaction>();

        internal TransactionManager(Database database)
        {
            Database = database;
        }

        internal Database Database { get; }

        public Transaction TopTransaction => _stack.Count == 0 ? null : _stack[_stack.Count - 1];

        public int NumberOfActiveTransactions => _stack.Count;

        public Transaction StartTransaction()
        {
            var transaction = new Transaction(this);
            _stack.Add(transaction);
            return transaction;
        }

        public OpenCloseTransaction StartOpenCloseTransaction()
        {
            var transaction = new OpenCloseTransaction(this);
            _stack.Add(transaction);
            return transaction;
        }

        internal Transaction OuterOf(Transaction transaction)
        {
            int index = _stack.IndexOf(transaction);
            return index > 0 ? _stack[index - 1] : null;
        }

        internal void Remove(Transaction transaction) => _stack.Remove(transaction);
    }
}
