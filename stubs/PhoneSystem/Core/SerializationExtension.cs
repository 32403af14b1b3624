// Stand-in for the configuration object model: the XML form of configuration objects, used by
// backup and restore. An object becomes an element named by its class with its record id (ID
// attribute) and one child element a field: text for a text field, JSON text (attribute json="1")
// for other values, the ids of referenced objects (attribute ref="1"), and embedded parts
// (properties, profiles, memberships...) as elements of their own. The tenant element also holds
// the tenant's records: DNs, phone book entries, holidays, outbound rules, line rules, caller id
// blocks. Every object passes the context's adjust handler once its element (when writing) or the
// object itself (when reading) is made; false drops it. When reading, references are moved from
// the ids of the backed-up system to the ids the restored objects get; a reference to an object
// not restored yet is kept in the context's repeat list and set by Repeat once it is.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace SOLLAVEX.Configuration;

public static class SerializationExtension
{
    public delegate bool AdjustObjectHandler(XElement objectNode, IOMSnapshot theObject, IOMSnapshot theOwner, PropertyInfo ownerProperty);

    public class Context
    {
        public AdjustObjectHandler AdjustHandler { get; set; }

        /// <summary>References that could not be set yet (their target is not restored).</summary>
        public List<OMSerializerAttribute.OMPropertyDeserializer> repeatList = new();

        /// <summary>Elements the adjust handler refused.</summary>
        public List<XElement> rejectedNodes = new();

        /// <summary>Elements that could not be read.</summary>
        public List<XElement> failedNodes = new();

        /// <summary>Restored objects by their id in the backed-up system.</summary>
        internal readonly Dictionary<int, OMObject> Restored = new();

        internal bool Accept(XElement node, IOMSnapshot item, IOMSnapshot owner, PropertyInfo property) =>
            AdjustHandler == null || AdjustHandler(node, item, owner, property);
    }

    /// <summary>The records kept under the tenant's element, by element name.</summary>
    private static readonly (string Name, Func<PhoneSystem, IEnumerable<OMObject>> Items)[] TenantRecords =
    [
        // groups first: the other DNs refer to them
        ("DN", ps => ps.GetDN().OrderBy(d => d is Group ? 0 : 1)),
        ("PhoneBookEntries", ps => ps.GetAll<PhoneBookEntry>()),
        ("OfficeHolidays", ps => ps.GetAll<OfficeHoliday>()),
        ("OutboundRules", ps => ps.GetOutboundRules()),
        ("ExternalLineRules", ps => ps.GetAll<ExternalLineRule>()),
        ("InboundCallerIDBlock", ps => ps.GetAll<CallerIDBlock>()),
    ];

    public static XElement SerializeObject(this IOMSnapshot item, Context context) =>
        Serialize((OMObject)item, null, null, context);

    public static XElement SerializeObjectArray<T>(this IEnumerable<T> items, string name, Context context) where T : IOMSnapshot =>
        new(name, items.Select(i => Serialize((OMObject)(object)i, null, null, context)));

    private static XElement Serialize(OMObject item, OMObject owner, PropertyInfo ownerProperty, Context context)
    {
        var type = item.GetType();
        var node = new XElement(type.Name, new XAttribute("ID", item.ID));
        foreach (var (key, value) in item.Data)
        {
            var property = type.GetProperty(key);
            var partType = PartType(property);
            if (key == "Properties" && value is JsonObject properties)
                node.Add(new XElement(key, properties.Select(p => p.Value).OfType<JsonObject>()
                    .Select(p => Serialize(Part(PropertyType(item), p, item), item, null, context))));
            else if (partType != null && value is JsonObject one)
                node.Add(new XElement(key, Serialize(Part(partType, one, item), item, property, context)));
            else if (partType != null && value is JsonArray many && many.Count > 0 && many.All(n => n is JsonObject))
                node.Add(new XElement(key, many.OfType<JsonObject>().Select(p => Serialize(Part(partType, p, item), item, property, context))));
            else if (partType != null && (value is JsonValue { } n && n.GetValueKind() == JsonValueKind.Number
                                          || value is JsonArray ids && ids.All(i => i?.GetValueKind() == JsonValueKind.Number)))
                node.Add(new XElement(key, new XAttribute("ref", "1"), value.ToJsonString()));
            else if (value is JsonValue v && v.GetValueKind() == JsonValueKind.String)
                node.Add(new XElement(key, (string)v));
            else
                node.Add(new XElement(key, new XAttribute("json", "1"), value?.ToJsonString() ?? "null"));
        }
        if (item is Tenant)
            foreach (var (name, items) in TenantRecords)
                node.Add(new XElement(name, items(item.Root).Select(i => Serialize(i, item, null, context)).Where(e => e != null)));
        return context.Accept(node, item, owner, ownerProperty) ? node : null;
    }

    /// <summary>The configuration class of a field holding other objects (embedded or referenced), else null.</summary>
    private static Type PartType(PropertyInfo property)
    {
        var t = property?.PropertyType;
        if (t?.IsArray == true) t = t.GetElementType();
        return t != null && typeof(OMObject).IsAssignableFrom(t) ? t : null;
    }

    private static Type PropertyType(OMObject owner) => owner is Tenant ? typeof(TenantProperty) : typeof(DNProperty);

    private static OMObject Part(Type type, JsonObject data, OMObject owner)
    {
        var part = (OMObject)Activator.CreateInstance(type, true);
        part.Data = data;
        part.Owner = owner;
        return part;
    }

    /// <summary>Makes the object of an element (saving none but the tenant's records); null when refused.</summary>
    internal static OMObject Deserialize(PhoneSystem root, XElement node, OMObject owner, Context context)
    {
        try
        {
            var type = typeof(OMObject).Assembly.GetType($"{typeof(OMObject).Namespace}.{node.Name.LocalName}");
            if (type == null || !typeof(OMObject).IsAssignableFrom(type))
                throw new Exceptions.PhoneSystemException($"Unknown configuration type {node.Name.LocalName}");
            var item = type == typeof(Tenant) ? root.GetTenant() : (OMObject)Activator.CreateInstance(type, true);
            item.Root = root;
            var fixups = new List<Fixup>();
            Read(item, node, fixups, context);
            if (!context.Accept(node, item, owner, null))
            {
                context.rejectedNodes.Add(node);
                return null;
            }
            if (item.ID == 0) item.ID = Existing(root, item)?.ID ?? 0;
            if (int.TryParse((string)node.Attribute("ID"), out var oldId) && oldId != 0) context.Restored[oldId] = item;
            var pending = fixups.Where(f => !f.Apply(context)).ToList();
            if (pending.Count > 0)
                context.repeatList.Add(new OMSerializerAttribute.OMPropertyDeserializer(item, pending, context));
            if (item is Tenant)
            {
                item.Save();
                foreach (var (name, _) in TenantRecords)
                    foreach (var child in node.Element(name)?.Elements() ?? [])
                        (Deserialize(root, child, item, context) as IOMStorable)?.Save();
            }
            return item;
        }
        catch (Exception)
        {
            context.failedNodes.Add(node);
            throw;
        }
    }

    /// <summary>The stored object that the restored one replaces (same parameter name or DN number).</summary>
    private static OMObject Existing(PhoneSystem root, OMObject item) => item switch
    {
        Parameter p => root.GetParameterByName(p.Name),
        DN d => root.GetDNByNumber(d.Number),
        _ => null,
    };

    private static void Read(OMObject item, XElement node, List<Fixup> fixups, Context context)
    {
        var type = item.GetType();
        foreach (var field in node.Elements())
        {
            var key = field.Name.LocalName;
            if (item is Tenant && TenantRecords.Any(r => r.Name == key)) continue;
            var partType = PartType(type.GetProperty(key));
            if (key == "Properties")
            {
                var properties = new JsonObject();
                foreach (var p in field.Elements())
                {
                    var part = Part(PropertyType(item), new JsonObject(), item);
                    Read(part, p, fixups, context);
                    if (context.Accept(p, part, item, null)) properties[(string)part.Data["Name"] ?? ""] = part.Data;
                    else context.rejectedNodes.Add(p);
                }
                item.Data[key] = properties;
            }
            else if ((string)field.Attribute("ref") == "1")
            {
                var value = JsonNode.Parse(field.Value);
                item.Data[key] = value;
                if (value is JsonArray ids)
                    for (var i = 0; i < ids.Count; i++) fixups.Add(new Fixup(item, key, ids, i, (int)ids[i]));
                else if (value != null)
                    fixups.Add(new Fixup(item, key, item.Data, key, (int)value));
            }
            else if ((string)field.Attribute("json") == "1")
            {
                var value = JsonNode.Parse(field.Value);
                item.Data[key] = value;
                if (value is JsonObject { } dest && dest.ContainsKey("To") && dest["Internal"] is JsonValue id)
                    fixups.Add(new Fixup(item, key, dest, "Internal", (int)id));
            }
            else if (partType != null)
            {
                var parts = field.Elements().Select(p =>
                {
                    var part = Part(partType, new JsonObject(), item);
                    Read(part, p, fixups, context);
                    if (context.Accept(p, part, item, type.GetProperty(key))) return part.Data;
                    context.rejectedNodes.Add(p);
                    return null;
                }).Where(d => d != null).ToList();
                var single = type.GetProperty(key)?.PropertyType.IsArray != true;
                item.Data[key] = single ? parts.FirstOrDefault() : new JsonArray(parts.ToArray<JsonNode>());
            }
            else
                item.Data[key] = field.Value;
        }
    }

    /// <summary>One reference to move from the backed-up id to the restored object's id.</summary>
    internal sealed class Fixup(OMObject item, string fieldName, JsonNode container, object slot, int oldId)
    {
        public PropertyInfo Property => item.GetType().GetProperty(fieldName) ?? typeof(OMObject).GetProperty(nameof(OMObject.ID));

        /// <summary>Sets the new id; false while the target is not stored yet.</summary>
        public bool Apply(Context context)
        {
            var newId = oldId == 0 ? 0 : context.Restored.TryGetValue(oldId, out var target) ? target.ID : 0;
            if (oldId != 0 && newId == 0) return false;
            if (container is JsonArray a) a[(int)slot] = newId;
            else container[(string)slot] = newId;
            return true;
        }
    }
}

public class OMSerializerAttribute : Attribute
{
    /// <summary>References of one restored object that wait for their targets.</summary>
    public class OMPropertyDeserializer
    {
        private readonly OMObject item;
        private readonly List<SerializationExtension.Fixup> fixups;
        private readonly SerializationExtension.Context context;

        internal OMPropertyDeserializer(OMObject item, List<SerializationExtension.Fixup> fixups, SerializationExtension.Context context)
        {
            this.item = item;
            this.fixups = fixups;
            this.context = context;
        }

        /// <summary>The field of the first waiting reference.</summary>
        public PropertyInfo Property => fixups[0].Property;

        public IOMSnapshot Snapshot => item;

        /// <summary>Sets what can be set now and saves the object; false with <paramref name="next"/> holding what still waits.</summary>
        public bool Repeat(ref OMPropertyDeserializer next)
        {
            var left = fixups.Where(f => !f.Apply(context)).ToList();
            if (left.Count < fixups.Count && item.ID != 0) item.Save();
            next = left.Count == 0 ? null : new OMPropertyDeserializer(item, left, context);
            return left.Count == 0;
        }
    }
}

/// <summary>The configuration interface an object is restored as (its class here).</summary>
public class OMClassSerializationData
{
    public Type MainInterface { get; private init; }

    public static OMClassSerializationData Create(IOMSnapshot item) =>
        item == null ? null : new OMClassSerializationData { MainInterface = item.GetType() };
}
