// Stand-in for the configuration object model: base of every configuration object.
// An object is a detached copy of one record of the configuration store: its fields live in Data
// (a JSON object) and change only locally until Save writes the record back, which notifies every
// PhoneSystem of the store. Embedded parts (DN and tenant properties, group memberships,
// forwarding profiles...) are objects whose Data is a node inside their owner's Data; they are
// saved with their owner. A new configuration class derives from OMObject (or a subclass), has a
// parameterless constructor and declares each field as a property over Get/Set, GetRef/SetRef
// (another stored object, kept as its id) or GetChildren/SetChildren (embedded parts).
// A stored object read through another one (a reference, or related records such as a line's
// rules) is the same instance on each read until the owner is saved or refreshed; saving the
// owner also writes those of them that were changed, in the same transaction.
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SOLLAVEX.Configuration;

public abstract class OMObject : IOMSnapshot, IOMStorable, IDisposable, ICloneable
{
    private PhoneSystem root;
    internal JsonObject Data = new();
    /// <summary>The object this one is embedded in (null for a stored record).</summary>
    internal OMObject Owner;
    internal List<IOMSnapshot> AttachedOnSave = new();
    internal List<IOMSnapshot> DeletedOnSave = new();
    /// <summary>Not yet saved objects this one refers to, by field; their ids are written at Save.</summary>
    internal Dictionary<string, OMObject[]> PendingRefs = new();
    /// <summary>Embedded parts with pending references: their ids are written at the owner's Save.</summary>
    internal List<OMObject> PendingParts = new();
    /// <summary>Stored objects handed out through this one, by id.</summary>
    internal Dictionary<int, OMObject> HandedOut = new();
    /// <summary>The data as last read or written, for an object handed out through another one.</summary>
    internal JsonObject Stored;
    /// <summary>The stored record as this copy was read or last written (null for a new object): Save writes only what changed since.</summary>
    internal JsonObject Base;

    /// <summary>A handed-out object changed since it was read or written.</summary>
    internal bool Changed => Stored != null && !JsonNode.DeepEquals(Data, Stored);

    /// <summary>The instance of this stored object already handed out through this owner, else <paramref name="item"/>, kept from now on.</summary>
    internal T Track<T>(T item) where T : OMObject
    {
        if (item == null) return null;
        if (HandedOut.TryGetValue(item.ID, out var known) && known is T same) return same;
        item.Stored = (JsonObject)item.Data.DeepClone();
        return (T)(HandedOut[item.ID] = item);
    }

    private T Handed<T>(int id) where T : OMObject =>
        HandedOut.TryGetValue(id, out var known) && known is T same ? same : Track(Root.GetByID<T>(id));

    public int ID { get; internal set; }

    /// <summary>Entity (table) name reported in notifications.</summary>
    public virtual string EntityName => GetType().Name.ToUpperInvariant();

    internal PhoneSystem Root
    {
        get => root ?? Owner?.Root ?? PhoneSystem.Root;
        set => root = value;
    }

    /// <summary>Checks the object before it is written; runs inside the store's lock.</summary>
    internal virtual void Validate(ConfigurationStore.View store) { }

    /// <summary>The connection the object was read through (its owner's for an embedded part).</summary>
    private PhoneSystem Connection => root ?? Owner?.Connection;

    protected T Get<T>([CallerMemberName] string name = null)
    {
        if (Connection is { Connected: false })
            throw new Exceptions.PhoneSystemException("Not connected to the configuration server");
        return Data[name] is JsonNode n ? n.Deserialize<T>(ConfigurationStore.Json) : default;
    }

    protected void Set<T>(T value, [CallerMemberName] string name = null) =>
        Data[name] = JsonSerializer.SerializeToNode(value, ConfigurationStore.Json);

    protected T GetRef<T>([CallerMemberName] string name = null) where T : OMObject =>
        PendingRefs.TryGetValue(name, out var p) ? (T)p[0] : Handed<T>(Get<int>(name));

    protected void SetRef(OMObject value, [CallerMemberName] string name = null)
    {
        PendingRefs.Remove(name);
        if (value is { ID: 0 }) PendingRefs[name] = [value];
        Data[name] = value?.ID ?? 0;
    }

    protected T[] GetRefs<T>([CallerMemberName] string name = null) where T : OMObject =>
        PendingRefs.TryGetValue(name, out var p) ? p.Cast<T>().ToArray()
        : (Get<int[]>(name) ?? []).Select(Handed<T>).Where(o => o != null).ToArray();

    protected void SetRefs(IEnumerable<OMObject> values, [CallerMemberName] string name = null)
    {
        var list = values?.ToArray() ?? [];
        PendingRefs.Remove(name);
        if (list.Any(o => o.ID == 0)) PendingRefs[name] = list;
        Set(list.Select(o => o.ID).ToArray(), name);
    }

    /// <summary>Writes the ids of referenced objects that were saved after being set.</summary>
    internal void ResolveRefs()
    {
        PendingParts.RemoveAll(p => { p.ResolveRefs(); return p.PendingRefs.Count == 0; });
        foreach (var (name, refs) in PendingRefs.ToArray())
        {
            if (refs.Any(o => o.ID == 0)) continue;
            Data[name] = Data[name] is JsonArray ? JsonSerializer.SerializeToNode(refs.Select(o => o.ID).ToArray()) : refs[0].ID;
            PendingRefs.Remove(name);
        }
    }

    protected T[] GetChildren<T>([CallerMemberName] string name = null) where T : OMObject, new() =>
        Data[name] is JsonArray a ? a.OfType<JsonObject>().Select(Child<T>).ToArray() : [];

    protected void SetChildren<T>(IEnumerable<T> items, [CallerMemberName] string name = null) where T : OMObject
    {
        var array = new JsonArray();
        foreach (var item in items ?? [])
        {
            var node = item.Data.Parent == null ? item.Data : (JsonObject)item.Data.DeepClone();
            // a part moved to another owner is a new one there: it gets an id of its own when saved
            if (item.Owner != this && node.Remove("ID")) item.ID = 0;
            array.Add(node);
            item.Data = node;
            item.Owner = this;
            if (item.PendingRefs.Count > 0) PendingParts.Add(item);
        }
        Data[name] = array;
    }

    /// <summary>A single embedded part (made empty on first use).</summary>
    protected T GetChild<T>([CallerMemberName] string name = null) where T : OMObject, new() =>
        Child<T>(Data[name] as JsonObject ?? (JsonObject)(Data[name] = new JsonObject()));

    protected DestinationStruct GetDestination([CallerMemberName] string name = null) => DestinationStruct.FromNode(Data[name], Root);

    protected void SetDestination(DestinationStruct value, [CallerMemberName] string name = null) => Data[name] = value.ToNode();

    protected Schedule GetSchedule([CallerMemberName] string name = null) => Schedule.FromNode(Data[name]);

    protected void SetSchedule(Schedule value, [CallerMemberName] string name = null) => Data[name] = value?.ToNode();

    /// <summary>Wraps a node of this object's Data as an embedded object.</summary>
    protected T Child<T>(JsonObject node) where T : OMObject, new() =>
        PendingParts.OfType<T>().FirstOrDefault(p => ReferenceEquals(p.Data, node)) ?? new T { Data = node, Owner = this, ID = node["ID"] is JsonValue id ? id.GetValue<int>() : 0 };

    // Named properties (DN and tenant properties): Data["Properties"][name] = {Name, Value, Type, Description}.
    private JsonObject Properties => Data["Properties"] as JsonObject ?? (JsonObject)(Data["Properties"] = new JsonObject());

    protected string PropertyValue(string name) => (string)(Properties[name] as JsonObject)?["Value"];

    protected T PutProperty<T>(string name, string value, PropertyType type, string description) where T : OMObject, new()
    {
        if (Properties[name] is not JsonObject node)
            Properties[name] = node = new JsonObject { ["Name"] = name, ["Type"] = type.ToString(), ["Description"] = description ?? "" };
        node["Value"] = value;
        return Child<T>(node);
    }

    protected T GetPropertyObject<T>(string name) where T : OMObject, new() =>
        Properties[name] is JsonObject node ? Child<T>(node) : null;

    protected T[] PropertyObjects<T>() where T : OMObject, new() =>
        Properties.Select(p => p.Value).OfType<JsonObject>().Select(Child<T>).ToArray();

    protected bool RemoveProperty(string name) => Properties.Remove(name);

    /// <summary>Objects saved in the same transaction as this one (before it).</summary>
    public void AttachOnSave(params IOMSnapshot[] objects) => AttachOnSave((IEnumerable<IOMSnapshot>)objects);

    /// <summary>Whether objects were attached or deleted on save since the last save.</summary>
    public bool HasAttached { get; private set; }

    /// <summary>Objects saved in the same transaction as this one (before it).</summary>
    public void AttachOnSave(IEnumerable<IOMSnapshot> objects)
    {
        foreach (var o in objects)
        {
            HasAttached = true;
            if (o is not OMObject { Owner: var owner } || owner != this)
                AttachedOnSave.Add(o);
        }
    }

    /// <summary>One object saved in the same transaction as this one (before it).</summary>
    public void AttachOnSave(IOMSnapshot item) => AttachOnSave([item]);

    /// <summary>Objects deleted in the same transaction as this one; embedded parts of this object are removed from it.</summary>
    public void DeleteOnSave(params IOMSnapshot[] objects) => DeleteOnSave((IEnumerable<IOMSnapshot>)objects);

    /// <summary>Objects deleted in the same transaction as this one; embedded parts of this object are removed from it.</summary>
    public void DeleteOnSave(IEnumerable<IOMSnapshot> objects)
    {
        foreach (var o in objects)
        {
            HasAttached = true;
            if (o is OMObject child && child.Owner == this && child.Data.Parent is JsonObject parent)
                parent.Remove(child.Data.GetPropertyName());
            else if (o is OMObject item && item.Owner == this && item.Data.Parent is JsonArray array)
                array.Remove(item.Data);
            else
                DeletedOnSave.Add(o);
        }
    }

    public virtual void Save()
    {
        if (Owner != null && root == null)
        {
            Owner.Save();
            return;
        }
        Root.Store.Commit(SaveOps().ToList());
        Saved();
    }

    /// <summary>What saving this object writes: the objects attached on save, itself, then the deletes on save.</summary>
    internal IEnumerable<ConfigurationStore.Op> SaveOps() =>
        AttachedOnSave.Select(o => new ConfigurationStore.Op((OMObject)o, false))
            .Append(new ConfigurationStore.Op(this, false))
            .Concat(DeletedOnSave.Select(o => new ConfigurationStore.Op((OMObject)o, true)));

    internal void Saved()
    {
        AttachedOnSave.Clear();
        DeletedOnSave.Clear();
        HasAttached = false;
    }

    public virtual void Delete() => Root.Store.Commit([new ConfigurationStore.Op(this, true)]);

    /// <summary>Drops unsaved changes: rereads the stored record.</summary>
    public void Refresh()
    {
        if (Root.GetByID<OMObject>(ID) is { } stored)
        {
            Data = stored.Data;
            Base = stored.Base;
            HandedOut.Clear();
            if (Stored != null) Stored = (JsonObject)Data.DeepClone();
        }
    }

    public virtual object Clone()
    {
        var copy = (OMObject)MemberwiseClone();
        copy.Data = (JsonObject)Data.DeepClone();
        copy.AttachedOnSave = new(AttachedOnSave);
        copy.DeletedOnSave = new(DeletedOnSave);
        copy.PendingRefs = new(PendingRefs);
        copy.PendingParts = new();
        copy.HandedOut = new();
        return copy;
    }

    /// <summary>Objects hold no connection of their own: nothing to release.</summary>
    public void Dispose() { }

    public override bool Equals(object obj) =>
        ID != 0 ? obj is OMObject o && o.ID == ID && o.GetType() == GetType() : ReferenceEquals(this, obj);

    public override int GetHashCode() => ID != 0 ? ID : RuntimeHelpers.GetHashCode(this);
}
