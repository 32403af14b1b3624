// Stand-in for the phone system's configuration server: the records of the configuration kept in
// memory and in one JSON file in the app data folder (<instance>/Data/configuration.json), shared
// by every program of the back end. Each commit runs under a file lock: it first rereads the file
// when another program changed it, applies its changes, writes the file whole and then raises the
// notifications on every PhoneSystem of this process. A change of the file made by another
// program is noticed (file watcher, and a check before each access), reread and notified the same
// way.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using SOLLAVEX.Configuration.Exceptions;

namespace SOLLAVEX.Configuration;

internal sealed class ConfigurationStore
{
    internal static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };
    private static readonly ConcurrentDictionary<string, ConfigurationStore> Stores = new();
    private static readonly ConcurrentDictionary<string, Type> Types = new();

    internal sealed record Record(string Type, JsonObject Data);

    internal readonly record struct Op(OMObject Item, bool Delete);

    private readonly record struct Change(UpdateOperation Operation, int Id, Record Record);

    /// <summary>Read access to the records while the store is locked.</summary>
    internal sealed class View(ConfigurationStore store, PhoneSystem root)
    {
        public IEnumerable<T> All<T>() where T : OMObject =>
            store.records.Where(r => typeof(T).IsAssignableFrom(TypeOf(r.Value)))
                .Select(r => (T)store.Materialize(root, r.Key, r.Value));
    }

    private readonly object sync = new();
    private readonly string path;
    private readonly List<PhoneSystem> roots = new();
    private Dictionary<int, Record> records = new();
    private int nextId = 1;
    private (DateTime, long) stamp;
    private FileSystemWatcher watcher;

    private ConfigurationStore(string path)
    {
        this.path = path;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        Load(out _);
        try
        {
            watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
            watcher.Changed += (_, _) => Refresh();
            watcher.Created += (_, _) => Refresh();
            watcher.Renamed += (_, _) => Refresh();
            watcher.EnableRaisingEvents = true;
        }
        catch (Exception)
        {
            watcher = null; // no watcher available: changes are still seen at the next access
        }
    }

    public static string DefaultPath =>
        Path.Combine(GenericUtilsNet.PathUtils.GetAppDataInstancePath(), "Data", "configuration.json");

    public static ConfigurationStore For(string path) => Stores.GetOrAdd(Path.GetFullPath(path), p => new ConfigurationStore(p));

    public void Attach(PhoneSystem root) { lock (sync) roots.Add(root); }

    public void Detach(PhoneSystem root) { lock (sync) roots.Remove(root); }

    internal static Type TypeOf(Record r) =>
        Types.GetOrAdd(r.Type, n => typeof(ConfigurationStore).Assembly.GetType(n) ?? throw new PhoneSystemException($"Unknown configuration type {n}"));

    private OMObject Materialize(PhoneSystem root, int id, Record r)
    {
        var o = (OMObject)Activator.CreateInstance(TypeOf(r), true);
        o.Root = root;
        o.ID = id;
        o.Data = (JsonObject)r.Data.DeepClone();
        o.Base = r.Data;
        return o;
    }

    /// <summary>Copies of the stored objects of type T (and its subtypes), optionally filtered on their raw fields first.</summary>
    public T[] Query<T>(PhoneSystem root, Func<JsonObject, bool> filter = null) where T : class
    {
        root.Reconnect();
        Refresh();
        KeyValuePair<int, Record>[] items;
        lock (sync) items = records.ToArray();
        return items.Where(r => typeof(T).IsAssignableFrom(TypeOf(r.Value)) && (filter == null || filter(r.Value.Data)))
            .OrderBy(r => r.Key).Select(r => Materialize(root, r.Key, r.Value)).OfType<T>().ToArray();
    }

    public T Get<T>(PhoneSystem root, int id) where T : class
    {
        root.Reconnect();
        Refresh();
        Record r;
        lock (sync)
            if (!records.TryGetValue(id, out r)) return null;
        return Materialize(root, id, r) as T;
    }

    /// <summary>Applies saves and deletes as one transaction: all of them or none.</summary>
    public void Commit(IReadOnlyList<Op> ops, Func<string, bool> notify = null)
    {
        var changes = new List<Change>();
        List<Change> external;
        lock (sync)
        {
            using var fileLock = LockFile();
            // (a failed commit leaves the store as before it, another program's changes unread: the next access notifies them)
            var (before, beforeNext, beforeStamp) = (new Dictionary<int, Record>(records), nextId, stamp);
            Load(out external);
            var assigned = new List<OMObject>();
            var expanded = ExpandReferences(ops);
            try
            {
                foreach (var op in expanded)
                    Apply(op, changes, assigned);
            }
            catch
            {
                records = before;
                nextId = beforeNext;
                stamp = beforeStamp;
                assigned.ForEach(o => o.ID = 0);
                throw;
            }
            Write();
            foreach (var item in expanded.Select(op => op.Item))
            {
                // (what this copy holds as stored: the record, or its own data where the record kept another writer's changes)
                item.Base = !records.TryGetValue(item.ID, out var written) || expanded.Any(op => op.Delete && op.Item == item) ? null
                    : JsonNode.DeepEquals(written.Data, item.Data) ? written.Data : (JsonObject)item.Data.DeepClone();
                item.HandedOut.Clear();
                if (item.Stored != null) item.Stored = (JsonObject)item.Data.DeepClone();
            }
        }
        Raise(external);
        Raise(changes, notify);
    }

    /// <summary>Unsaved objects that the saved ones (or their embedded parts) refer to, and the changed stored objects they handed out, are saved first, in the same transaction.</summary>
    private static List<Op> ExpandReferences(IReadOnlyList<Op> ops)
    {
        var seen = new HashSet<OMObject>(ReferenceEqualityComparer.Instance);
        var named = new HashSet<OMObject>(ops.Select(op => op.Item), ReferenceEqualityComparer.Instance);
        IEnumerable<Op> Visit(Op op, bool write = true)
        {
            if (!seen.Add(op.Item)) yield break;
            if (!op.Delete)
            {
                foreach (var dep in op.Item.PendingParts.Where(p => ReferenceEquals(p.Data.Root, op.Item.Data)).Append(op.Item).SelectMany(o => o.PendingRefs.Values).SelectMany(x => x).Where(x => x.ID == 0))
                    foreach (var inner in Visit(new Op(dep, false)))
                        yield return inner;
                foreach (var handed in op.Item.HandedOut.Values.Where(x => !named.Contains(x)))
                    foreach (var inner in Visit(new Op(handed, false), handed.Changed))
                        yield return inner;
            }
            if (write) yield return op;
        }
        return ops.SelectMany(op => Visit(op)).ToList();
    }

    private void Apply(Op op, List<Change> changes, List<OMObject> assigned)
    {
        var item = op.Item;
        if (item.Owner != null)
        {
            // an embedded part is written (or removed) with its owner; a new membership joins its DN's
            if (op.Delete) item.Owner.DeleteOnSave([item]);
            else if (item is GroupMember { DN: { } dn } member && item.Data.Parent == null)
            {
                member.ResolveRefs();
                dn.GroupMembership = dn.GroupMembership.Append(member).ToArray();
            }
            Apply(new Op(item.Owner, false), changes, assigned);
            return;
        }
        if (op.Delete)
        {
            if (item.ID != 0 && records.Remove(item.ID, out var old))
                changes.Add(new Change(UpdateOperation.Deleted, item.ID, old));
            return;
        }
        item.ResolveRefs();
        item.Validate(new View(this, item.Root));
        // forwarding profiles are objects with ids of their own, given when their extension is first written with them
        if (item.Data["FwdProfiles"] is JsonArray profiles)
            foreach (var profile in profiles.OfType<JsonObject>().Where(p => p["ID"] == null))
                profile["ID"] = nextId++;
        var record = new Record(item.GetType().FullName, (JsonObject)item.Data.DeepClone());
        if (item.ID == 0)
        {
            item.ID = nextId++;
            assigned.Add(item);
            records[item.ID] = record;
            changes.Add(new Change(UpdateOperation.Inserted, item.ID, record));
        }
        else if (!records.TryGetValue(item.ID, out var current))
            throw new ObjectSavingException($"{item.EntityName} {item.ID} no longer exists");
        else
        {
            if (item.Base != null && !ReferenceEquals(item.Base, current.Data))
                record = record with { Data = Merged(current.Data, item.Base, record.Data) };
            if (!JsonNode.DeepEquals(current.Data, record.Data))
            {
                records[item.ID] = record;
                changes.Add(new Change(UpdateOperation.Updated, item.ID, record));
            }
        }
    }

    /// <summary>
    /// What a save writes over a record that changed since the object was read: the stored record with the fields (and
    /// the named properties) that the object changed since then, so that two writers of one record keep each other's changes.
    /// </summary>
    private static JsonObject Merged(JsonObject current, JsonObject read, JsonObject written, bool properties = false)
    {
        var merged = (JsonObject)current.DeepClone();
        foreach (var name in read.Select(p => p.Key).Union(written.Select(p => p.Key)).ToList())
        {
            if (JsonNode.DeepEquals(read[name], written[name]) && read.ContainsKey(name) == written.ContainsKey(name))
                continue;
            if (!written.ContainsKey(name))
                merged.Remove(name);
            else if (!properties && name == "Properties" && read[name] is JsonObject r && written[name] is JsonObject w && merged[name] is JsonObject m)
                merged[name] = Merged(m, r, w, true);
            else
                merged[name] = written[name]?.DeepClone();
        }
        return merged;
    }

    /// <summary>Rereads the file when another program changed it, and notifies the changes.</summary>
    public void Refresh()
    {
        List<Change> external;
        lock (sync)
        {
            if (Stamp() == stamp) return;
            Load(out external); // the file is replaced whole (rename), so a read needs no lock
        }
        Raise(external);
    }

    private (DateTime, long) Stamp()
    {
        var info = new FileInfo(path);
        return info.Exists ? (info.LastWriteTimeUtc, info.Length) : default;
    }

    private void Load(out List<Change> changes)
    {
        changes = new List<Change>();
        var current = Stamp();
        if (current == stamp) return;
        var loaded = new Dictionary<int, Record>();
        var next = 1;
        if (current != default)
        {
            var root = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
            next = (int)root["NextId"];
            foreach (var (key, value) in root["Objects"]!.AsObject())
                loaded[int.Parse(key)] = new Record((string)value!["Type"], value["Data"]!.AsObject());
        }
        foreach (var (id, r) in loaded)
        {
            if (!records.TryGetValue(id, out var old))
                changes.Add(new Change(UpdateOperation.Inserted, id, r));
            else if (!JsonNode.DeepEquals(old.Data, r.Data))
                changes.Add(new Change(UpdateOperation.Updated, id, r));
        }
        foreach (var (id, r) in records.Where(r => !loaded.ContainsKey(r.Key)))
            changes.Add(new Change(UpdateOperation.Deleted, id, r));
        records = loaded;
        nextId = next;
        stamp = current;
    }

    private void Write()
    {
        var objects = new JsonObject();
        foreach (var (id, r) in records.OrderBy(r => r.Key))
            objects[id.ToString()] = new JsonObject { ["Type"] = r.Type, ["Data"] = r.Data.DeepClone() };
        var root = new JsonObject { ["NextId"] = nextId, ["Objects"] = objects };
        var temp = path + ".tmp";
        File.WriteAllText(temp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, path, true);
        stamp = Stamp();
    }

    /// <summary>Serialises writers of all programs: an exclusive lock file beside the store file.</summary>
    private FileStream LockFile()
    {
        for (var i = 0; ; i++)
        {
            try
            {
                return new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (i < 1000)
            {
                Thread.Sleep(10);
            }
        }
    }

    private void Raise(List<Change> changes, Func<string, bool> notify = null)
    {
        if (changes.Count == 0) return;
        PhoneSystem[] targets;
        lock (sync) targets = roots.ToArray();
        foreach (var change in changes)
            foreach (var root in targets)
            {
                var o = Materialize(root, change.Id, change.Record);
                if (notify != null && !notify(o.EntityName)) continue;
                root.Notify(change.Operation, new NotificationEventArgs
                {
                    EntityName = o.EntityName, RecID = change.Id, Operation = change.Operation, ConfObject = o
                });
            }
    }
}
