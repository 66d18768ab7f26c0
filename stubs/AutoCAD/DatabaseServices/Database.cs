// Stand-in for AutoCAD's .NET API (AutoCAD is the host and cannot be had here).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A drawing: its objects by handle, the block and layer tables and model space.</summary>
    public partial class Database : IDisposable
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _nextHandle = 1;

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            // The tables and model space exist in every database here; DxfIn fills model space.
            var blockTable = new BlockTable();
            BlockTableId = AddObject(blockTable);
            var layerTable = new LayerTable();
            LayerTableId = AddObject(layerTable);
            var layer0 = new LayerTableRecord { Name = "0" };
            layerTable.AddRecord(layer0);
            var modelSpace = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
            blockTable.AddRecord(modelSpace);
            var tableStyle = new TableStyle { Name = "Standard" };
            Tablestyle = AddObject(tableStyle);
        }

        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId CurrentSpaceId => ((BlockTable)BlockTableId.Object)[BlockTableRecord.ModelSpace];
        public ObjectId Tablestyle { get; set; }
        public bool Orthomode { get; set; }
        public TransactionManager TransactionManager { get; }

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            if (_objects.ContainsKey(objHandle.Value)) return new ObjectId(this, objHandle.Value);
            throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.UnknownHandle, "Unknown handle " + objHandle + ".");
        }

        /// <summary>Copies the source's model-space entities into a new block definition named blockName.</summary>
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            var blockTable = (BlockTable)BlockTableId.Object;
            var sourceSpace = (BlockTableRecord)((BlockTable)dataBase.BlockTableId.Object)[BlockTableRecord.ModelSpace].Object;
            var clones = new List<Entity>();
            foreach (ObjectId id in sourceSpace)
            {
                if (id.Object is Entity entity) clones.Add((Entity)entity.Clone());
            }

            if (blockTable.Has(blockName))
            {
                // A definition of that name is redefined: its old contents are erased.
                var existing = (BlockTableRecord)blockTable[blockName].Object;
                foreach (ObjectId id in existing) id.Object._erased = true;
                foreach (var entity in clones) existing.AppendEntity(entity);
                return existing.ObjectId;
            }

            var block = new BlockTableRecord { Name = blockName };
            foreach (var entity in clones) block.AppendEntity(entity);
            return blockTable.Add(block);
        }

        /// <summary>Reads the ENTITIES section of an ASCII DXF file into model space.</summary>
        public void DxfIn(string fileName, string logFilename)
        {
            var entities = DxfReader.ReadEntities(fileName);
            var modelSpace = (BlockTableRecord)CurrentSpaceId.Object;
            foreach (var entity in entities) modelSpace.AppendEntity(entity);
        }

        public void Dispose() { }

        // ---- the object store ----

        internal bool HasObject(long handle) => _objects.ContainsKey(handle);

        internal DBObject ObjectOf(long handle) => _objects.TryGetValue(handle, out var obj) ? obj : null;

        /// <summary>Makes the object resident: gives it an id and handle; the active transaction notes it as new.</summary>
        internal ObjectId AddObject(DBObject obj)
        {
            if (!obj._id.IsNull)
            {
                if (ReferenceEquals(obj._id.Database, this)) return obj._id;
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.AlreadyInDb, "The object is already in a database.");
            }

            var id = new ObjectId(this, _nextHandle++);
            obj._id = id;
            _objects[id.Handle.Value] = obj;
            TransactionManager.TopTransaction?.NoteAdded(obj);
            obj.OnAddedToDatabase();
            return id;
        }

        /// <summary>Takes a new object out again (an aborted transaction).</summary>
        internal void RemoveObject(DBObject obj)
        {
            if (obj._id.IsNull || !ReferenceEquals(obj._id.Database, this)) return;
            if (!obj._ownerId.IsNull && obj._ownerId.Object is DBObject owner) owner.RemoveMember(obj._id);
            _objects.Remove(obj._id.Handle.Value);
            obj._id = ObjectId.Null;
            obj._ownerId = ObjectId.Null;
        }

        internal IEnumerable<DBObject> AllObjects => _objects.Values.ToList();
    }

    /// <summary>Services of the host application.</summary>
    public static class HostApplicationServices
    {
        private static Database _workingDatabase;

        public static Database WorkingDatabase
        {
            get => _workingDatabase ?? Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
            set => _workingDatabase = value;
        }
    }

    public abstract partial class DBObject
    {
        /// <summary>Called once the object has its id (containers make their pending members resident).</summary>
        internal virtual void OnAddedToDatabase() { }

        /// <summary>Drops a member id from a container (a new member taken out by an abort).</summary>
        internal virtual void RemoveMember(ObjectId id) { }
    }

    /// <summary>A table style (only its name is kept).</summary>
    public partial class TableStyle : DBObject
    {
        public string Name { get; set; }
    }
}
