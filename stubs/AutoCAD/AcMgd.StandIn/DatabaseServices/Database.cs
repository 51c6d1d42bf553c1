// Stand-in for Autodesk.AutoCAD.DatabaseServices.Database and its transactions (AutoCAD 2026
// managed API). The drawing is held in memory as a table of objects keyed by handle; transactions
// snapshot every object they open for write and restore it on abort; the drawing is saved and read
// back as a plain JSON file (DrawingFile.cs), not as DWG. Plain replacement, not Autodesk code.
using System.IO;
using System.Collections;
using System.Globalization;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices;

public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

public enum DwgVersion { AC1015 = 23, AC1018 = 25, AC1021 = 27, AC1024 = 29, AC1027 = 31, AC1032 = 33, Current = AC1032, Newest = AC1032 }

public enum FileOpenMode { OpenForReadAndReadShare = 1, OpenForReadAndWriteNoShare = 2, OpenForReadAndAllShare = 3, OpenTryForReadShare = 4 }

public enum DuplicateRecordCloning { NotApplicable = 0, Ignore = 1, Replace = 2, XrefMangleName = 3, MangleName = 4 }

public enum UnitsValue
{
    Undefined = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7,
    MicroInches = 8, Mils = 9, Yards = 10, Angstroms = 11, Nanometers = 12, Microns = 13, Decimeters = 14,
}

public sealed class SecurityParameters
{
}

public readonly struct Handle : IEquatable<Handle>
{
    public Handle(long value) => Value = value;
    public long Value { get; }
    public override string ToString() => Value.ToString("X", CultureInfo.InvariantCulture);
    public bool Equals(Handle other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is Handle other && Equals(other);
    public override int GetHashCode() => Value.GetHashCode();
}

/// <summary>Names one object of one open database (the database plus the object's handle).</summary>
public readonly struct ObjectId : IEquatable<ObjectId>
{
    private readonly Database? _database;
    private readonly long _handle;

    internal ObjectId(Database database, long handle)
    {
        _database = database;
        _handle = handle;
    }

    public static ObjectId Null => default;
    public bool IsNull => _database is null;
    public Database Database => _database!;
    public Handle Handle => new(_handle);
    public bool IsValid => Target is not null;
    public bool IsErased => Target?.erased ?? false;

    internal DBObject? Target => _database?.Lookup(_handle);

    public bool Equals(ObjectId other) => ReferenceEquals(_database, other._database) && _handle == other._handle;
    public override bool Equals(object? obj) => obj is ObjectId other && Equals(other);
    public override int GetHashCode() => _handle.GetHashCode();
    public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
    public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
    public override string ToString() => "(" + (IsNull ? 0 : _handle).ToString(CultureInfo.InvariantCulture) + ")";
}

public sealed class ObjectIdCollection : System.Collections.ObjectModel.Collection<ObjectId>, IDisposable
{
    public ObjectIdCollection() { }
    public ObjectIdCollection(ObjectId[] ids) : base(new List<ObjectId>(ids)) { }
    public void Dispose() { }
}

public class ObjectEventArgs : EventArgs
{
    internal ObjectEventArgs() { }
}

public class ObjectErasedEventArgs : ObjectEventArgs
{
    internal ObjectErasedEventArgs() { }
}

public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);

public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);

/// <summary>Header values saved with the drawing (field names are the file's header keys).</summary>
internal sealed class DatabaseHeader
{
    internal long handseed = 1;
    internal ObjectId blockTable;
    internal ObjectId layerTable;
    internal ObjectId textStyleTable;
    internal ObjectId linetypeTable;
    internal ObjectId namedObjects;
    internal ObjectId clayer;
    internal ObjectId textstyle;
    internal bool tileMode = true;
    internal UnitsValue insunits = UnitsValue.Millimeters;
    internal double textsize = 2.5;
}

public class Database : RXObject
{
    private readonly Dictionary<long, DBObject> _objects = new();
    internal DatabaseHeader header = new();
    private int _internalEdit;
    private string _filename = string.Empty;
    private bool _undoRecording;

    public Database(bool buildDefaultDrawing, bool noDocument)
    {
        TransactionManager = new TransactionManager(this);
        _undoRecording = !noDocument;
        if (buildDefaultDrawing) BuildDefaultDrawing();
    }

    public event ObjectEventHandler? ObjectAppended;
    public event ObjectEventHandler? ObjectModified;
    public event ObjectErasedEventHandler? ObjectErased;

    public TransactionManager TransactionManager { get; }
    public string Filename => _filename;
    public ObjectId BlockTableId => header.blockTable;
    public ObjectId LayerTableId => header.layerTable;
    public ObjectId TextStyleTableId => header.textStyleTable;
    public ObjectId NamedObjectsDictionaryId => header.namedObjects;
    public SecurityParameters SecurityParameters { get; } = new();
    public bool UndoRecording => _undoRecording;
    public void DisableUndoRecording(bool disable) => _undoRecording = !disable;

    /// <summary>DBMOD: set to 1 when a change is committed, back to 0 when the drawing is saved.</summary>
    internal short DbMod { get; set; }

    public ObjectId Textstyle
    {
        get => header.textstyle;
        set { RequireRecord<TextStyleTableRecord>(value); header.textstyle = value; }
    }

    public UnitsValue Insunits
    {
        get => header.insunits;
        set => header.insunits = value;
    }

    public bool TileMode
    {
        get => header.tileMode;
        set => header.tileMode = value;
    }

    /// <summary>Model space while TileMode is on, else the paper space block.</summary>
    public ObjectId CurrentSpaceId => FindBlock(header.tileMode ? BlockTableRecord.ModelSpace : BlockTableRecord.PaperSpace);

    /// <summary>
    /// createIfNotFound and xRefId are ignored in this stub, which throws UnknownHandle for any
    /// handle not in the table, unlike AutoCAD, which can create an id for an unknown handle when
    /// createIfNotFound is true.
    /// </summary>
    public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int xRefId)
    {
        if (TryGetObjectId(objHandle, out var id)) return id;
        throw new Exception(ErrorStatus.UnknownHandle);
    }

    public bool TryGetObjectId(Handle objHandle, out ObjectId id)
    {
        id = _objects.ContainsKey(objHandle.Value) ? new ObjectId(this, objHandle.Value) : ObjectId.Null;
        return !id.IsNull;
    }

    public void SaveAs(string fileName, DwgVersion version) => SaveAs(fileName, false, version, SecurityParameters);

    /// <summary>
    /// The version and security arguments are ignored here. The stub always writes its own JSON
    /// file, whereas AutoCAD writes DWG in the requested version and applies the security
    /// parameters.
    /// </summary>
    public void SaveAs(string fileName, bool bBakAndRename, DwgVersion version, SecurityParameters security)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        var path = Path.GetFullPath(fileName);
        if (bBakAndRename && File.Exists(path)) File.Copy(path, Path.ChangeExtension(path, ".bak"), true);
        DrawingFile.Write(this, path);
        _filename = path;
        DbMod = 0;
    }

    /// <summary>
    /// The open mode, code page flag and password are ignored in this stub, which only reads its
    /// own JSON format, whereas AutoCAD opens and reads a DWG file.
    /// </summary>
    public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string? password)
    {
        var path = Path.GetFullPath(fileName);
        if (!File.Exists(path)) throw new Exception(ErrorStatus.FileNotFound, "File not found: " + path);
        _objects.Clear();
        header = new DatabaseHeader();
        DrawingFile.Read(this, path);
        _filename = path;
        DbMod = 0;
    }

    public void CloseInput(bool closeFile)
    {
        // The stand-in reads the whole file in ReadDwgFile and keeps no handle on it.
    }

    /// <summary>
    /// Copies entities into an owner block of another database, bringing along the layers, text
    /// styles, linetypes and block definitions they reference (an existing record of the same name
    /// is kept when cloning is Ignore) and their extension dictionaries.
    /// </summary>
    public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
    {
        // deferTranslation is ignored in this stub, so references are always translated during the
        // call rather than left for a later translation step as AutoCAD allows.
        ArgumentNullException.ThrowIfNull(identifiers);
        ArgumentNullException.ThrowIfNull(mapping);
        var destination = id.Database ?? throw new Exception(ErrorStatus.NullObjectId);
        var owner = id.Target as BlockTableRecord ?? throw new Exception(ErrorStatus.WrongObjectType);
        using (destination.InternalEdit())
        {
            foreach (var sourceId in identifiers)
            {
                if (sourceId.Target is not Entity entity || !ReferenceEquals(sourceId.Database, this))
                    throw new Exception(ErrorStatus.WrongDatabase);
                var copy = CloneForWblock(entity, destination, mapping, cloning);
                var newId = owner.AppendEntity(copy);
                mapping.Add(new IdPair(sourceId, newId));
                CloneExtensionDictionary(entity, copy, mapping);
            }
        }
    }

    private static Entity CloneForWblock(Entity entity, Database destination, IdMapping mapping, DuplicateRecordCloning cloning)
    {
        var copy = (Entity)entity.Clone();
        if (!string.IsNullOrEmpty(entity.layer) && entity.database is not null)
        {
            var layerId = entity.database.FindRecord(entity.database.header.layerTable, entity.layer);
            if (!layerId.IsNull) MapRecord(layerId, destination, mapping, cloning);
        }
        copy.RemapReferences(reference => MapRecord(reference, destination, mapping, cloning));
        foreach (var part in copy.PendingParts)
            part.RemapReferences(reference => MapRecord(reference, destination, mapping, cloning));
        return copy;
    }

    /// <summary>Finds or copies a symbol table record (by name) into the destination database.</summary>
    private static ObjectId MapRecord(ObjectId sourceId, Database destination, IdMapping mapping, DuplicateRecordCloning cloning)
    {
        if (sourceId.IsNull) return sourceId;
        if (ReferenceEquals(sourceId.Database, destination)) return sourceId;
        if (mapping.Contains(sourceId)) return mapping.Lookup(sourceId).Value;
        if (sourceId.Target is not SymbolTableRecord record) return ObjectId.Null;
        var tableId = record.ownerId.Target switch
        {
            BlockTable => destination.header.blockTable,
            LayerTable => destination.header.layerTable,
            TextStyleTable => destination.header.textStyleTable,
            LinetypeTable => destination.header.linetypeTable,
            _ => ObjectId.Null,
        };
        if (tableId.Target is not SymbolTable table) return ObjectId.Null;
        var existing = destination.FindRecord(tableId, record.name);
        if (!existing.IsNull && cloning != DuplicateRecordCloning.Replace)
        {
            mapping.Add(new IdPair(sourceId, existing));
            return existing;
        }
        var copy = (SymbolTableRecord)record.Clone();
        var newId = existing.IsNull ? table.AddInternal(copy) : ReplaceRecord(table, existing, copy);
        mapping.Add(new IdPair(sourceId, newId));
        copy.RemapReferences(reference => MapRecord(reference, destination, mapping, cloning));
        if (record is BlockTableRecord block && copy is BlockTableRecord blockCopy)
        {
            blockCopy.entities.Clear();
            foreach (var entityId in block.entities)
            {
                if (entityId.Target is not Entity member || member.erased) continue;
                var memberCopy = CloneForWblock(member, destination, mapping, cloning);
                mapping.Add(new IdPair(entityId, blockCopy.AppendEntity(memberCopy)));
            }
        }
        return newId;
    }

    private static ObjectId ReplaceRecord(SymbolTable table, ObjectId existing, SymbolTableRecord copy)
    {
        existing.Target!.erased = true;
        return table.AddInternal(copy);
    }

    private static void CloneExtensionDictionary(DBObject source, DBObject copy, IdMapping mapping)
    {
        if (source.extensionDictionary.Target is not DBDictionary dictionary || dictionary.erased) return;
        copy.CreateExtensionDictionary();
        CloneDictionaryEntries(dictionary, (DBDictionary)copy.extensionDictionary.Target!, mapping);
    }

    private static void CloneDictionaryEntries(DBDictionary source, DBDictionary target, IdMapping mapping)
    {
        foreach (var entry in source.entries)
        {
            if (entry.value.Target is not DBObject member || member.erased) continue;
            var memberCopy = (DBObject)member.Clone();
            if (memberCopy is DBDictionary nested) nested.entries.Clear();
            if (memberCopy is Xrecord record && record.data is not null)
                record.data = record.data.Select(value => value.Value is ObjectId reference
                    ? new TypedValue(value.TypeCode, mapping.Contains(reference) ? mapping.Lookup(reference).Value : ObjectId.Null)
                    : value).ToArray();
            var newId = target.SetAt(entry.key, memberCopy);
            mapping.Add(new IdPair(entry.value, newId));
            if (member is DBDictionary nestedSource) CloneDictionaryEntries(nestedSource, (DBDictionary)memberCopy, mapping);
        }
    }

    // ---- object table -------------------------------------------------------------------

    internal IEnumerable<DBObject> Objects => _objects.Values;

    internal DBObject? Lookup(long handle) => _objects.TryGetValue(handle, out var value) ? value : null;

    internal bool IsEditingInternally => _internalEdit > 0;

    /// <summary>Lets the stand-in itself build or load objects without opening them in a transaction.</summary>
    internal IDisposable InternalEdit()
    {
        _internalEdit++;
        return new Scope(() => _internalEdit--);
    }

    internal ObjectId AddObject(DBObject value, ObjectId ownerId, long handle = 0)
    {
        if (value.database is not null) throw new Exception(ErrorStatus.AlreadyInDb);
        if (handle == 0) handle = header.handseed++;
        else
        {
            if (_objects.ContainsKey(handle)) throw new Exception(ErrorStatus.DuplicateKey, "Handle " + handle.ToString("X", CultureInfo.InvariantCulture) + " is already used.");
            header.handseed = Math.Max(header.handseed, handle + 1);
        }
        value.database = this;
        value.handle = handle;
        value.ownerId = ownerId;
        _objects[handle] = value;
        TransactionManager.TopTransaction?.Added(value);
        value.OnAddedToDatabase();
        if (!IsEditingInternally || TransactionManager.TopTransaction is not null) ObjectAppended?.Invoke(this, new ObjectEventArgs());
        return value.ObjectId;
    }

    internal void RemoveObject(DBObject value)
    {
        if (!ReferenceEquals(value.database, this)) return;
        _objects.Remove(value.handle);
        value.database = null;
    }

    internal void RaiseModified() => ObjectModified?.Invoke(this, new ObjectEventArgs());

    internal void RaiseErased() => ObjectErased?.Invoke(this, new ObjectErasedEventArgs());

    internal ObjectId FindRecord(ObjectId tableId, string name)
    {
        if (tableId.Target is not SymbolTable table) return ObjectId.Null;
        return table.Find(name);
    }

    internal ObjectId FindBlock(string name) => FindRecord(header.blockTable, name);

    internal ObjectId FindLayer(string name) => FindRecord(header.layerTable, name);

    private void RequireRecord<T>(ObjectId id) where T : SymbolTableRecord
    {
        if (id.Target is not T || !ReferenceEquals(id.Database, this)) throw new Exception(ErrorStatus.InvalidInput);
    }

    /// <summary>The contents of a new drawing: tables, layer 0, Standard style, linetypes, model and paper space with their layouts.</summary>
    internal void BuildDefaultDrawing()
    {
        using var edit = InternalEdit();
        var blockTable = new BlockTable();
        header.blockTable = AddObject(blockTable, ObjectId.Null);
        var layerTable = new LayerTable();
        header.layerTable = AddObject(layerTable, ObjectId.Null);
        var styleTable = new TextStyleTable();
        header.textStyleTable = AddObject(styleTable, ObjectId.Null);
        var linetypeTable = new LinetypeTable();
        header.linetypeTable = AddObject(linetypeTable, ObjectId.Null);
        var named = new DBDictionary();
        header.namedObjects = AddObject(named, ObjectId.Null);
        linetypeTable.AddInternal(new LinetypeTableRecord { name = "ByBlock" });
        linetypeTable.AddInternal(new LinetypeTableRecord { name = "ByLayer" });
        var continuous = linetypeTable.AddInternal(new LinetypeTableRecord { name = "Continuous" });
        header.clayer = layerTable.AddInternal(new LayerTableRecord { name = "0", linetypeObjectId = continuous });
        header.textstyle = styleTable.AddInternal(new TextStyleTableRecord { name = "Standard" });
        var layouts = new DBDictionary();
        named.SetAt("ACAD_LAYOUT", layouts);
        AddSpace(blockTable, layouts, BlockTableRecord.ModelSpace, "Model", 0);
        AddSpace(blockTable, layouts, BlockTableRecord.PaperSpace, "Layout1", 1);
    }

    private static void AddSpace(BlockTable blockTable, DBDictionary layouts, string blockName, string layoutName, int tabOrder)
    {
        var block = new BlockTableRecord { name = blockName };
        var blockId = blockTable.AddInternal(block);
        var layout = new Layout { layoutName = layoutName, blockTableRecordId = blockId, tabOrder = tabOrder };
        block.layoutId = layouts.SetAt(layoutName, layout);
    }

    private sealed class Scope(Action end) : IDisposable
    {
        private Action? _end = end;
        public void Dispose() { _end?.Invoke(); _end = null; }
    }
}

public class TransactionManager : RXObject
{
    private readonly List<Transaction> _active = new();

    internal TransactionManager(Database database) => Database = database;

    internal Database Database { get; }

#nullable disable annotations
    public Transaction TopTransaction => _active.Count == 0 ? null : _active[^1];
#nullable restore

    public Transaction StartTransaction() => Start(new Transaction(this));

    public OpenCloseTransaction StartOpenCloseTransaction() => Start(new OpenCloseTransaction(this));

    private T Start<T>(T transaction) where T : Transaction
    {
        _active.Add(transaction);
        return transaction;
    }

    internal Transaction? ParentOf(Transaction transaction)
    {
        var index = _active.IndexOf(transaction);
        return index > 0 ? _active[index - 1] : null;
    }

    internal IReadOnlyList<Transaction> Active => _active;

    internal void Remove(Transaction transaction) => _active.Remove(transaction);
}

/// <summary>
/// Objects opened for write are snapshotted on first open; Commit keeps the changes (handing them to
/// an enclosing transaction if there is one), Abort or Dispose without Commit restores the
/// snapshots and removes the objects added meanwhile.
/// </summary>
public class Transaction : DisposableWrapper
{
    private readonly TransactionManager _manager;
    private readonly Dictionary<DBObject, DBObject> _snapshots = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<DBObject> _writeOpened = new(ReferenceEqualityComparer.Instance);
    private readonly List<DBObject> _added = new();
    private readonly HashSet<DBObject> _addedSet = new(ReferenceEqualityComparer.Instance);
    private readonly long _seedAtStart;
    private bool _ended;

    internal Transaction(TransactionManager manager)
    {
        _manager = manager;
        _seedAtStart = manager.Database.header.handseed;
    }

    public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);

    public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);

    public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
    {
        EnsureActive();
        if (id.IsNull) throw new Exception(ErrorStatus.NullObjectId);
        var value = id.Target ?? throw new Exception(ErrorStatus.WasErased);
        if (value.erased && !openErased) throw new Exception(ErrorStatus.WasErased);
        value.openedBy = this;
        if (mode == OpenMode.ForWrite) OpenForWrite(value, forceOpenOnLockedLayer);
        return value;
    }

    public virtual void AddNewlyCreatedDBObject(DBObject obj, bool addToDatabase)
    {
        EnsureActive();
        ArgumentNullException.ThrowIfNull(obj);
        if (!addToDatabase) return;
        if (obj.database is null) throw new Exception(ErrorStatus.NotInDatabase);
        if (_addedSet.Add(obj)) _added.Add(obj);
        if (_writeOpened.Add(obj)) obj.writeOpenCount++;
        obj.openedBy = this;
    }

    public virtual void Commit()
    {
        EnsureActive();
        End(true);
    }

    public virtual void Abort()
    {
        if (!_ended) End(false);
    }

    protected override void Dispose(bool disposing)
    {
        if (!_ended) End(false);
    }

    internal bool IsActive => !_ended;

    internal void OpenForWrite(DBObject value, bool forceOpenOnLockedLayer)
    {
        if (!forceOpenOnLockedLayer && value is Entity entity && entity.IsOnLockedLayer())
            throw new Exception(ErrorStatus.OnLockedLayer);
        if (!_writeOpened.Add(value)) return;
        value.writeOpenCount++;
        if (!_addedSet.Contains(value) && !_snapshots.ContainsKey(value)) _snapshots[value] = value.Snapshot();
    }

    /// <summary>An object joined the database while this transaction was on top: it is open for write here.</summary>
    internal void Added(DBObject value)
    {
        if (_addedSet.Add(value)) _added.Add(value);
        if (_writeOpened.Add(value)) value.writeOpenCount++;
        value.openedBy = this;
    }

    private void EnsureActive()
    {
        if (_ended) throw new Exception(ErrorStatus.NoActiveTransactions);
    }

    private void End(bool commit)
    {
        // Transactions nest: ending this one ends (aborts) any started inside it first.
        var active = _manager.Active;
        for (var index = active.Count - 1; index >= 0 && !ReferenceEquals(active[index], this); index--)
            active[index].Abort();
        var parent = _manager.ParentOf(this);
        var database = _manager.Database;
        if (commit && parent is not null)
        {
            foreach (var (value, snapshot) in _snapshots)
                if (!parent._addedSet.Contains(value)) parent._snapshots.TryAdd(value, snapshot);
            foreach (var value in _added)
                if (parent._addedSet.Add(value)) parent._added.Add(value);
            foreach (var value in _writeOpened)
                if (!parent._writeOpened.Add(value)) value.writeOpenCount--;
        }
        else if (commit)
        {
            foreach (var value in _writeOpened) value.writeOpenCount--;
            var changed = new HashSet<Database>(ReferenceEqualityComparer.Instance);
            foreach (var value in _snapshots.Keys.Concat(_added))
                if (value.database is not null) changed.Add(value.database);
            foreach (var changedDatabase in changed) changedDatabase.DbMod = 1;
            foreach (var value in _snapshots.Keys)
                value.database?.RaiseModified();
        }
        else
        {
            foreach (var (value, snapshot) in _snapshots) value.RestoreFrom(snapshot);
            for (var index = _added.Count - 1; index >= 0; index--)
                _added[index].database?.RemoveObject(_added[index]);
            if (_added.Count > 0) database.header.handseed = Math.Min(database.header.handseed, _seedAtStart);
            foreach (var value in _writeOpened) value.writeOpenCount--;
            foreach (var value in _snapshots.Keys)
                value.database?.RaiseModified();
        }
        _ended = true;
        _manager.Remove(this);
    }
}

public class OpenCloseTransaction : Transaction
{
    internal OpenCloseTransaction(TransactionManager manager) : base(manager) { }
}

public sealed class IdPair
{
    public IdPair(ObjectId key, ObjectId value)
    {
        Key = key;
        Value = value;
    }

    public ObjectId Key { get; }
    public ObjectId Value { get; }
}

public sealed class IdMapping : DisposableWrapper, IEnumerable
{
    private readonly Dictionary<ObjectId, IdPair> _pairs = new();

    public void Add(IdPair pair) => _pairs[pair.Key] = pair;

    public bool Contains(ObjectId key) => _pairs.ContainsKey(key);

    public IdPair Lookup(ObjectId key) => _pairs.TryGetValue(key, out var pair) ? pair : throw new Exception(ErrorStatus.KeyNotFound);

    public IEnumerator GetEnumerator() => _pairs.Values.GetEnumerator();
}

public enum FindFileHint
{
    Default = 0, FontFile = 1, CompiledShapeFile = 2, TrueTypeFontFile = 3, EmbeddedImageFile = 4, XRefDrawing = 5,
    PatternFile = 6, ArxApplication = 7, FontMapFile = 8, UnderlayFile = 9,
}

/// <summary>The host services: the working database and the support-path file search.</summary>
public class HostApplicationServices
{
    private static Database? _workingDatabase;

    protected HostApplicationServices() { }

    public static HostApplicationServices Current { get; } = new();

    public static Database WorkingDatabase
    {
        // When no database was set, this stub builds a new default drawing on first read, whereas
        // AutoCAD returns the database of the active document.
        get => _workingDatabase ??= new Database(true, true);
        set => _workingDatabase = value;
    }

    /// <summary>
    /// Looks for the file as given, then beside the drawing, in the current directory, in the
    /// host's folder and its Fonts folder, and in the folders of the ACAD environment variable
    /// (AutoCAD's own support-path variable). A font name without extension is tried with ".shx".
    /// </summary>
    public string FindFile(string fileName, Database database, FindFileHint hint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        var names = new List<string> { fileName };
        if (hint is FindFileHint.FontFile or FindFileHint.CompiledShapeFile && !Path.HasExtension(fileName)) names.Add(fileName + ".shx");
        if (Path.IsPathRooted(fileName)) return File.Exists(fileName) ? fileName : throw new Exception(ErrorStatus.FileNotFound);
        var folders = new List<string>();
        if (database is not null && !string.IsNullOrEmpty(database.Filename)) folders.Add(Path.GetDirectoryName(database.Filename)!);
        folders.Add(Environment.CurrentDirectory);
        folders.Add(AppContext.BaseDirectory);
        folders.Add(Path.Combine(AppContext.BaseDirectory, "Fonts"));
        var support = Environment.GetEnvironmentVariable("ACAD");
        if (!string.IsNullOrWhiteSpace(support))
            folders.AddRange(support.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        foreach (var folder in folders)
            foreach (var name in names)
            {
                var candidate = Path.Combine(folder, name);
                if (File.Exists(candidate)) return Path.GetFullPath(candidate);
            }
        throw new Exception(ErrorStatus.FileNotFound, "File not found on the support path: " + fileName);
    }
}

public static class SymbolUtilityServices
{
    public static ObjectId GetBlockModelSpaceId(Database db) => db.FindBlock(BlockTableRecord.ModelSpace);
}
