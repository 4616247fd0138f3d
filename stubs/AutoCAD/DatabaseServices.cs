// Stand-in for AutoCAD's Autodesk.AutoCAD.DatabaseServices (acdbmgd.dll): a database that keeps its
// objects by ObjectId, symbol tables and transactions; only what Elnetia calls.
using System.Collections;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public enum OpenMode
{
    ForRead = 0,
    ForWrite = 1,
    ForNotify = 2,
}

public readonly struct Handle(long value)
{
    public long Value { get; } = value;
    public override string ToString() => Value.ToString("X");
}

public readonly struct ObjectId : IEquatable<ObjectId>
{
    internal ObjectId(Database database, int index)
    {
        Database = database;
        Index = index;
    }

    internal int Index { get; }
    public Database? Database { get; }
    public static ObjectId Null => default;
    public bool IsNull => Database is null;
    public bool IsErased => Database?.Get(this).IsErased ?? false;
    public RXClass ObjectClass => RXClass.GetClass(Database!.Get(this).GetType());

    public bool Equals(ObjectId other) => Database == other.Database && Index == other.Index;
    public override bool Equals(object? obj) => obj is ObjectId id && Equals(id);
    public override int GetHashCode() => HashCode.Combine(Database, Index);
    public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
    public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
}

public class ObjectEventArgs(DBObject dbObject) : EventArgs
{
    public DBObject DBObject { get; } = dbObject;
}

public class ObjectErasedEventArgs(DBObject dbObject, bool erased) : EventArgs
{
    public DBObject DBObject { get; } = dbObject;
    public bool Erased { get; } = erased;
}

public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);
public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);

public class Database
{
    private readonly List<DBObject> _objects = [];

    /// <summary>
    /// Here noDocument is ignored and a default drawing gets only the block table and model space,
    /// where AutoCAD also builds paper space, layer 0 and its other symbol tables.
    /// </summary>
    public Database(bool buildDefaultDrawing, bool noDocument)
    {
        TransactionManager = new TransactionManager(this);
        BlockTableId = Add(new BlockTable());
        if (buildDefaultDrawing)
        {
            var modelSpace = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
            ((BlockTable)Get(BlockTableId)).Add(modelSpace);
        }
    }

    public event ObjectEventHandler? ObjectAppended;
    public event ObjectEventHandler? ObjectModified;
    public event ObjectErasedEventHandler? ObjectErased;

    public ObjectId BlockTableId { get; }
    public TransactionManager TransactionManager { get; }

    internal DBObject Get(ObjectId id) => _objects[id.Index];

    internal ObjectId Add(DBObject obj)
    {
        if (obj.Database is not null) return obj.ObjectId;
        _objects.Add(obj);
        obj.ObjectId = new ObjectId(this, _objects.Count - 1);
        obj.Handle = new Handle(0x100 + _objects.Count);
        return obj.ObjectId;
    }

    internal void OnAppended(DBObject obj) => ObjectAppended?.Invoke(this, new ObjectEventArgs(obj));
    internal void OnModified(DBObject obj) => ObjectModified?.Invoke(this, new ObjectEventArgs(obj));
    internal void OnErased(DBObject obj) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(obj, true));
}

public static class SymbolUtilityServices
{
    public static ObjectId GetBlockModelSpaceId(Database db) =>
        ((BlockTable)db.Get(db.BlockTableId))[BlockTableRecord.ModelSpace];
}

public abstract class DBObject
{
    public ObjectId ObjectId { get; internal set; }
    public Database? Database => ObjectId.Database;
    public Handle Handle { get; internal set; }
    public bool IsErased { get; private set; }

    /// <summary>
    /// This stub erases without checking the open mode, whereas AutoCAD throws unless the object
    /// was opened for write.
    /// </summary>
    public void Erase()
    {
        IsErased = true;
        Database?.OnErased(this);
    }
}

public abstract class SymbolTableRecord : DBObject
{
    public string Name { get; set; } = "";
}

public abstract class SymbolTable : DBObject
{
    private readonly Dictionary<string, ObjectId> _records = new(StringComparer.OrdinalIgnoreCase);

    public ObjectId this[string key] => _records[key];
    public bool Has(string key) => _records.ContainsKey(key);

    /// <summary>
    /// A duplicate name silently replaces the earlier entry here, where AutoCAD throws; this stub
    /// also skips AutoCAD's check that the table is open for write.
    /// </summary>
    public ObjectId Add(SymbolTableRecord value)
    {
        var id = Database!.Add(value);
        _records[value.Name] = id;
        return id;
    }
}

public sealed class BlockTable : SymbolTable
{
}

public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable
{
    public const string ModelSpace = "*Model_Space";
    private readonly List<ObjectId> _entities = [];

    public ObjectId AppendEntity(Entity entity)
    {
        var id = Database!.Add(entity);
        _entities.Add(id);
        return id;
    }

    // Erased entities are left out, as AutoCAD does.
    public IEnumerator GetEnumerator() => _entities.Where(id => !id.IsErased).GetEnumerator();
}

public class TransactionManager
{
    private readonly Database _db;

    internal TransactionManager(Database db) => _db = db;

    public Transaction StartTransaction() => new(_db);
    public OpenCloseTransaction StartOpenCloseTransaction() => new(_db);
}

/// <summary>Hands back the database's own objects; changes are not rolled back on abort.</summary>
public class Transaction : IDisposable
{
    private readonly Database _db;
    private readonly HashSet<DBObject> _openedForWrite = [];

    internal Transaction(Database db) => _db = db;

    public DBObject GetObject(ObjectId id, OpenMode mode)
    {
        // Erased objects are returned too, whereas AutoCAD's GetObject throws for an erased id
        // unless asked to open erased objects.
        var obj = _db.Get(id);
        if (mode == OpenMode.ForWrite) _openedForWrite.Add(obj);
        return obj;
    }

    public void AddNewlyCreatedDBObject(DBObject obj, bool add)
    {
        if (add) _db.OnAppended(obj);
    }

    public void Commit()
    {
        foreach (var obj in _openedForWrite) _db.OnModified(obj);
        _openedForWrite.Clear();
    }

    public void Abort() => _openedForWrite.Clear();

    public void Dispose() => _openedForWrite.Clear();
}

public sealed class OpenCloseTransaction : Transaction
{
    internal OpenCloseTransaction(Database db) : base(db)
    {
    }
}

public sealed class ViewTableRecord : SymbolTableRecord
{
    public Geometry.Point2d CenterPoint { get; set; }
    public double Height { get; set; } = 1;
    public double Width { get; set; } = 1;
}
