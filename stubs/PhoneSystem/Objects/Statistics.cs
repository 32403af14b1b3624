// Stand-in for the configuration object model: a statistics record: named text values in a
// statistics table (its entity name), found again by the table and an optional key.
namespace SOLLAVEX.Configuration;

public class Statistics : OMObject, IOMRemovable
{
    public override string EntityName => Get<string>("Table");

    public string Key => Get<string>();

    internal void Init(string table, string key)
    {
        Set(table, "Table");
        Set(key, "Key");
    }

    /// <summary>The key of the record (the table name for a record without key), also read as the value "__name".</summary>
    public string GetName() => Key ?? EntityName;

    /// <summary>All values by name.</summary>
    public Dictionary<string, string> Content
    {
        get => Data["Values"] is System.Text.Json.Nodes.JsonObject v ? v.ToDictionary(p => p.Key, p => (string)p.Value) : new();
        set => Data["Values"] = new System.Text.Json.Nodes.JsonObject((value ?? new()).Select(p => KeyValuePair.Create(p.Key, (System.Text.Json.Nodes.JsonNode)p.Value)));
    }

    /// <summary>A value; null when not set.</summary>
    public string this[string name]
    {
        get => name == "__name" ? GetName() : (string)Data["Values"]?[name];
        set
        {
            (Data["Values"] ??= new System.Text.Json.Nodes.JsonObject())[name] = value;
            _changed?.Add(name);
        }
    }

    /// <summary>The values set since <see cref="clearall"/>: only these are written over the stored record (null: the whole record).</summary>
    private HashSet<string> _changed;

    /// <summary>Writes the record; false when the store refuses it.</summary>
    /// <summary>Removes all values of this copy of the record; the next update writes only the values set after it, the others stay stored.</summary>
    public void clearall()
    {
        Data.Remove("Values");
        _changed = [];
    }

    /// <summary>Writes the record, made when it does not exist yet.</summary>
    public bool update(bool create) => update();

    public bool update()
    {
        if (_changed != null && ID != 0 && Root.GetByID<Statistics>(ID) is { } stored)
        {
            var values = stored.Content;
            foreach (var name in _changed)
                values[name] = this[name];
            Content = values;
        }
        _changed = null;
        try { Save(); return true; }
        catch (Exceptions.PhoneSystemException) { return false; }
    }

    /// <summary>Its id: 0 for a record not saved yet, as callers tell a new record by its hash.</summary>
    public override int GetHashCode() => ID;

    /// <summary>A value that holds a list, as its comma-separated items.</summary>
    public string[] GetArray(string name) =>
        (this[name] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
