// Stand-in for AutoCAD's .NET API (AutoCAD is the host and cannot be had here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A named record of a symbol table.</summary>
    public abstract partial class SymbolTableRecord : DBObject
    {
        /// <summary>
        /// Keeps each table's records, each block's entities and each draw order as lists of ids,
        /// and finds a record by name by scanning them and skipping erased ones. A block that is
        /// not yet in a database holds appended entities aside. Once it is added, it makes them
        /// resident and gets a new draw order table.
        /// </summary>
        public string Name { get; set; } = "";
    }

    /// <summary>A table of named records, looked up by name without regard to case.</summary>
    public abstract partial class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private List<ObjectId> _records = new List<ObjectId>();

        public ObjectId this[string key]
        {
            get
            {
                var id = Find(key);
                if (id.IsNull) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.KeyNotFound, "Key not found: " + key);
                return id;
            }
        }

        public bool Has(string key) => !Find(key).IsNull;

        public bool Has(ObjectId id) => _records.Contains(id) && !id.IsErased;

        protected ObjectId AddRecord(SymbolTableRecord record)
        {
            // This stub refuses only a null or empty name, while AutoCAD also refuses names that
            // contain characters not allowed in symbol names.
            if (string.IsNullOrEmpty(record.Name)) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "A record needs a name.");
            if (Has(record.Name)) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.DuplicateRecordName, "Duplicate record name: " + record.Name);
            var db = Database ?? throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NotInDatabase, "The table is not in a database.");
            var id = db.AddObject(record);
            record._ownerId = ObjectId;
            _records.Add(id);
            return id;
        }

        private ObjectId Find(string key)
        {
            foreach (var id in _records)
            {
                if (id.Object is SymbolTableRecord record && !record._erased &&
                    string.Equals(record.Name, key, StringComparison.OrdinalIgnoreCase))
                {
                    return id;
                }
            }

            return ObjectId.Null;
        }

        public IEnumerator<ObjectId> GetEnumerator() => _records.Where(id => !id.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override void RemoveMember(ObjectId id) => _records.Remove(id);

        public override object Clone()
        {
            var copy = (SymbolTable)base.Clone();
            copy._records = new List<ObjectId>(_records);
            return copy;
        }
    }

    /// <summary>The block definitions of a drawing, model space among them.</summary>
    public partial class BlockTable : SymbolTable
    {
        public ObjectId Add(BlockTableRecord value) => AddRecord(value);

        internal new ObjectId AddRecord(SymbolTableRecord record) => base.AddRecord(record);
    }

    /// <summary>The layers of a drawing.</summary>
    public partial class LayerTable : SymbolTable
    {
        public ObjectId Add(LayerTableRecord value) => AddRecord(value);

        internal new ObjectId AddRecord(SymbolTableRecord record) => base.AddRecord(record);
    }

    public partial class LayerTableRecord : SymbolTableRecord
    {
    }

    /// <summary>A block definition: its entities in order, its origin and its draw order table.</summary>
    public partial class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";

        private List<ObjectId> _entities = new List<ObjectId>();
        // Entities appended before the block itself is in a database.
        private List<Entity> _pending = new List<Entity>();
        private ObjectId _drawOrderTableId;

        public Point3d Origin { get; set; }

        public ObjectId DrawOrderTableId => _drawOrderTableId;

        public ObjectId AppendEntity(Entity entity)
        {
            if (entity == null) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NullObjectPointer, "No entity.");
            if (!entity._ownerId.IsNull || (!entity._id.IsNull && !ReferenceEquals(entity._id.Database, Database)))
            {
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.AlreadyInDb, "The entity already belongs to an owner.");
            }

            var db = Database;
            if (db == null)
            {
                _pending.Add(entity);
                return ObjectId.Null;
            }

            var id = db.AddObject(entity);
            entity._ownerId = ObjectId;
            _entities.Add(id);
            return id;
        }

        internal override void OnAddedToDatabase()
        {
            var db = Database;
            var drawOrder = new DrawOrderTable();
            _drawOrderTableId = db.AddObject(drawOrder);
            drawOrder._ownerId = ObjectId;
            var pending = _pending;
            _pending = new List<Entity>();
            foreach (var entity in pending) AppendEntity(entity);
        }

        /// <summary>The ids of the entities that are not erased, in the order they were appended.</summary>
        public IEnumerator<ObjectId> GetEnumerator() => _entities.Where(id => !id.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal List<ObjectId> EntityIds => _entities;

        internal override void RemoveMember(ObjectId id) => _entities.Remove(id);

        public override object Clone()
        {
            var copy = (BlockTableRecord)base.Clone();
            copy._entities = new List<ObjectId>(_entities);
            copy._pending = new List<Entity>(_pending);
            return copy;
        }
    }

    /// <summary>The draw order of the entities of one block (first drawn first).</summary>
    public partial class DrawOrderTable : DBObject
    {
        private List<ObjectId> _order = new List<ObjectId>();

        /// <summary>The full order: the kept list, then the block's other entities in append order.</summary>
        internal List<ObjectId> CurrentOrder()
        {
            var order = new List<ObjectId>(_order);
            if (_ownerId.Object is BlockTableRecord block)
            {
                foreach (var id in block.EntityIds)
                {
                    if (!order.Contains(id)) order.Add(id);
                }

                order.RemoveAll(id => !block.EntityIds.Contains(id));
            }

            return order;
        }

        public void MoveBelow(ObjectIdCollection entityIds, ObjectId target)
        {
            var order = CurrentOrder();
            if (!order.Contains(target)) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "The target is not in this block.");
            foreach (ObjectId id in entityIds)
            {
                if (!order.Contains(id)) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "An entity is not in this block.");
            }

            foreach (ObjectId id in entityIds) order.Remove(id);
            int index = order.IndexOf(target);
            foreach (ObjectId id in entityIds) order.Insert(index++, id);
            _order = order;
        }

        public override object Clone()
        {
            var copy = (DrawOrderTable)base.Clone();
            copy._order = new List<ObjectId>(_order);
            return copy;
        }
    }
}
