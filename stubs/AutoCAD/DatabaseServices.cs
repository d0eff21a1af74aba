// Stand-in for the drawing program's drawing database (Autodesk.AutoCAD.DatabaseServices), which
// can't be had here: objects live in memory, each with an id that is also its handle, and only the
// members that the plug-ins and stubs/AlxdGrid call are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// All objects of all databases share one static dictionary and one handle counter, and
    /// GetObject, UpgradeOpen and Commit do not check open modes. A member set on an object changes
    /// it at once, whereas AutoCAD gives each database its own handles and open modes govern
    /// writes.
    /// </summary>
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1,
    }

    public enum DxfCode
    {
        FirstEntityId = -1,
        Start = 0,
        Handle = 5,
        XCoordinate = 10,
    }

    public struct Handle
    {
        public Handle(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public override string ToString()
        {
            return Value.ToString("X");
        }
    }

    /// <summary>
    /// The id's number is the object's handle, so the two convert both ways.
    /// </summary>
    public struct ObjectId
    {
        public ObjectId(IntPtr id)
        {
            OldIdPtr = id;
        }

        public IntPtr OldIdPtr { get; }

        public bool IsNull
        {
            get { return OldIdPtr == IntPtr.Zero; }
        }

        public Handle Handle
        {
            get { return new Handle(OldIdPtr.ToInt64()); }
        }

        /// <summary>
        /// True for an object that exists and is not erased.
        /// </summary>
        public bool IsValid
        {
            get
            {
                DBObject obj;
                return Database.All.TryGetValue(OldIdPtr.ToInt64(), out obj) && !obj.IsErased;
            }
        }
    }

    public class ObjectIdCollection : List<ObjectId>
    {
        public ObjectIdCollection(ObjectId[] ids) : base(ids)
        {
        }
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short) typeCode;
            Value = value;
        }

        public short TypeCode { get; }
        public object Value { get; }
    }

    public class ResultBuffer
    {
        private readonly TypedValue[] _values;

        public ResultBuffer(params TypedValue[] values)
        {
            _values = values;
        }

        public TypedValue[] AsArray()
        {
            return (TypedValue[]) _values.Clone();
        }
    }

    public class Database
    {
        internal static readonly Dictionary<long, DBObject> All = new Dictionary<long, DBObject>();
        private static long _lastHandle = 0x1F;

        public Database()
        {
            BlockTable table = new BlockTable();
            Add(table, null);
            BlockTableId = table.ObjectId;
            CurrentSpaceId = table.Add(new BlockTableRecord());
        }

        public ObjectId BlockTableId { get; }
        public ObjectId CurrentSpaceId { get; }

        /// <summary>
        /// Finds the object with that handle, or gives the null id when there is none.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            return All.ContainsKey(objHandle.Value) ? new ObjectId(new IntPtr(objHandle.Value)) : new ObjectId();
        }

        /// <summary>
        /// Makes obj resident, with a new handle, as a member of the owner's list.
        /// </summary>
        internal ObjectId Add(DBObject obj, IList owner)
        {
            obj.ObjectId = new ObjectId(new IntPtr(++_lastHandle));
            obj.Database = this;
            obj.Owner = owner;
            if (owner != null) owner.Add(obj);
            All[_lastHandle] = obj;
            return obj.ObjectId;
        }

        internal BlockTableRecord ModelSpace
        {
            get { return (BlockTableRecord) All[CurrentSpaceId.OldIdPtr.ToInt64()]; }
        }
    }

    public abstract class DBObject : Drawable, IDisposable
    {
        internal Database Database;
        internal IList Owner;

        public ObjectId ObjectId { get; internal set; }
        public bool IsErased { get; private set; }

        /// <summary>
        /// Extended data kept on the object.
        /// </summary>
        public ResultBuffer XData { get; set; }

        public void Erase()
        {
            Erase(true);
        }

        /// <summary>
        /// Works whether or not the object was fetched for write, whereas AutoCAD throws when an
        /// object opened for read is erased.
        /// </summary>
        public void Erase(bool erasing)
        {
            IsErased = erasing;
        }

        public void UpgradeOpen()
        {
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Takes the object out of the drawing again, as an aborted transaction does.
        /// </summary>
        internal void Remove()
        {
            if (Owner != null) Owner.Remove(this);
            Database.All.Remove(ObjectId.OldIdPtr.ToInt64());
        }
    }

    public abstract class Entity : DBObject
    {
        /// <summary>
        /// The entity type as selection filters name it (DXF group 0).
        /// </summary>
        internal abstract string DxfName { get; }

        /// <summary>
        /// Null for every entity type that does not override it, such as attribute definitions,
        /// where AutoCAD gives their geometric extents.
        /// </summary>
        public virtual Extents3d? Bounds
        {
            get { return null; }
        }
    }

    public class BlockTable : DBObject
    {
        private readonly List<BlockTableRecord> _records = new List<BlockTableRecord>();

        public ObjectId Add(BlockTableRecord record)
        {
            return Database.Add(record, _records);
        }
    }

    /// <summary>
    /// Enumerates the ids of its entities that are not erased.
    /// </summary>
    public class BlockTableRecord : DBObject, IEnumerable<ObjectId>
    {
        internal readonly List<Entity> Entities = new List<Entity>();

        /// <summary>
        /// Always the zero point, having no setter, unlike AutoCAD, where a block's base point can
        /// be set.
        /// </summary>
        public Point3d Origin { get; }

        public bool HasAttributeDefinitions
        {
            get { return Entities.Exists(e => e is AttributeDefinition); }
        }

        public ObjectId AppendEntity(Entity entity)
        {
            return Database.Add(entity, Entities);
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            return Entities.Where(e => !e.IsErased).Select(e => e.ObjectId).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
            AttributeCollection = new AttributeCollection(this);
        }

        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; }
        public AttributeCollection AttributeCollection { get; }
        public bool Visible { get; set; }

        /// <summary>
        /// Fixed at the Z axis, and BlockTransform below holds only the move to Position, where
        /// AutoCAD also applies normal, rotation and scale.
        /// </summary>
        public Vector3d Normal
        {
            get { return new Vector3d(0, 0, 1); }
        }

        public Matrix3d BlockTransform
        {
            get { return Matrix3d.Displacement(Position.GetAsVector()); }
        }

        internal override string DxfName
        {
            get { return "INSERT"; }
        }

        /// <summary>
        /// The extents of the block's entities where this reference places them, or null when the
        /// block has none.
        /// </summary>
        public override Extents3d? Bounds
        {
            get
            {
                BlockTableRecord block = (BlockTableRecord) Database.All[BlockTableRecord.OldIdPtr.ToInt64()];
                Extents3d? extents = null;
                foreach (Entity entity in block.Entities.Where(e => !e.IsErased && e.Bounds.HasValue))
                    extents = extents.HasValue ? extents.Value.Add(entity.Bounds.Value) : entity.Bounds;
                if (!extents.HasValue) return null;
                return new Extents3d(extents.Value.MinPoint.TransformBy(BlockTransform), extents.Value.MaxPoint.TransformBy(BlockTransform));
            }
        }

        public void TransformBy(Matrix3d transform)
        {
            Position = Position.TransformBy(transform);
        }
    }

    public class AttributeCollection : IEnumerable<ObjectId>
    {
        private readonly BlockReference _owner;
        private readonly List<AttributeReference> _attributes = new List<AttributeReference>();

        internal AttributeCollection(BlockReference owner)
        {
            _owner = owner;
        }

        public int Count
        {
            get { return _attributes.Count; }
        }

        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            return _owner.Database.Add(attribute, _attributes);
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            return _attributes.Select(a => a.ObjectId).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Line : Entity
    {
        private readonly Point3d _start, _end;

        public Line(Point3d pointer1, Point3d pointer2)
        {
            _start = pointer1;
            _end = pointer2;
        }

        internal override string DxfName
        {
            get { return "LINE"; }
        }

        public override Extents3d? Bounds
        {
            get { return new Extents3d(_start, _start).Add(new Extents3d(_end, _end)); }
        }
    }

    public class AttributeDefinition : Entity
    {
        /// <summary>
        /// Having no setters, these stay at their defaults (Tag null, Constant false), unlike
        /// AutoCAD, where they can be set.
        /// </summary>
        public bool Constant { get; }
        public string Tag { get; }
        public Point3d Position { get; }
        public string TextString { get; }

        internal override string DxfName
        {
            get { return "ATTDEF"; }
        }
    }

    public class AttributeReference : Entity
    {
        public string Tag { get; private set; }
        public Point3d Position { get; set; }
        public string TextString { get; set; }

        internal override string DxfName
        {
            get { return "ATTRIB"; }
        }

        /// <summary>
        /// Takes the definition's tag; the caller places the text and sets its string.
        /// </summary>
        public void SetAttributeFromBlock(AttributeDefinition definition, Matrix3d transform)
        {
            // The transform argument is ignored; AutoCAD uses it to place the attribute from the
            // definition.
            Tag = definition.Tag;
        }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction()
        {
            return new Transaction();
        }

        public void QueueForGraphicsFlush()
        {
        }
    }

    /// <summary>
    /// Objects registered with AddNewlyCreatedDBObject leave the drawing again when the
    /// transaction is aborted, or disposed of without Commit.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly List<DBObject> _added = new List<DBObject>();
        private bool _ended;

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            // Ignores the mode and hands out erased objects too, where AutoCAD opens in the given
            // mode and throws for an erased object.
            return Database.All[id.OldIdPtr.ToInt64()];
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add) _added.Add(obj);
        }

        public void Commit()
        {
            _ended = true;
        }

        public void Abort()
        {
            // Only objects registered here are removed; changes to existing objects stay, whereas
            // AutoCAD's abort rolls them back too.
            if (!_ended) _added.ForEach(obj => obj.Remove());
            _ended = true;
        }

        public void Dispose()
        {
            Abort();
        }
    }
}
