/*
 * Tests the diff helpers that IRequestAudit gains from _BRIVOLIA.AuditLog (AuditUpdate,
 * AuditCreate, AuditDelete, AuditMyUpdate, AuditBatchDelete) by handing them a recording Auditor
 * and asserting on the tuples it collects. Each helper turns its values into JSON and hands them
 * to Audit or AuditMyPhone. The Item class carries one property per audit attribute, so a single
 * update shows how each kind of property is kept, masked or left out.
 */
using _BRIVOLIA.AuditLog;
using Xunit;

namespace Backend.Tests.Part042;

/// <summary>The diff helpers that the controllers call on their IRequestAudit.</summary>
public class AuditExtensionsTests
{
    /// <summary>
    /// Thing is 7 so that each expected tuple can carry the type as 7, the result of
    /// Convert.ToInt32 in Auditor.
    /// </summary>
    enum Area { Thing = 7 }

    /// <summary>
    /// Records every call as a tuple: Audit stores a null user, while AuditMyPhone stores the user
    /// name it is given.
    /// </summary>
    sealed class Auditor : IRequestAudit
    {
        /// <summary>
        /// Settable so that a test can switch auditing off and check that the helpers then record
        /// nothing.
        /// </summary>
        public bool IsEnabled { get; set; } = true;
        public List<(string user, AuditActionType action, int type, string name, string prev, string next)> Entries { get; } = new();

        public void Audit<T>(AuditActionType action, T objectType, string objectName, string prev, string next) where T : Enum
            => Entries.Add((null, action, Convert.ToInt32(objectType), objectName, prev, next));

        public void AuditMyPhone<T>(string userName, AuditActionType action, T objectType, string objectName, string prev, string next) where T : Enum
            => Entries.Add((userName, action, Convert.ToInt32(objectType), objectName, prev, next));
    }

    public class Row
    {
        public int Key { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// The expected JSON relies on the attributes: [Audit] Id is written even when unchanged,
    /// AuthPassword is written as "****", Note is never written, and Tags compares as equal in any
    /// order.
    /// </summary>
    public class Item
    {
        [Audit] public int Id { get; set; }
        public string Name { get; set; }
        public string AuthPassword { get; set; }
        [AuditIgnore] public string Note { get; set; }
        [AuditOrderInsensitive] public int[] Tags { get; set; } = Array.Empty<int>();
        /// <summary>
        /// With exact diffs on items, only the changed item appears, and only its changed
        /// properties: Key 2 with Value q→r gives [{"Value":"q"}] and [{"Value":"r"}], without Key.
        /// </summary>
        [AuditExactDiffOnArrayItems] public Row[] Rows { get; set; } = Array.Empty<Row>();
        /// <summary>
        /// For a dictionary, only keys that differ are kept: k=1 is on both sides and is dropped,
        /// so prev holds old and next holds new.
        /// </summary>
        public Dictionary<string, string> Props { get; set; } = new();
    }

    [Fact]
    public void Update_records_only_changed_and_audited_properties()
    {
        var auditor = new Auditor();
        var before = new Item { Id = 5, Name = "a", AuthPassword = "x", Note = "n1", Tags = new[] { 1, 2 },
            Rows = new[] { new Row { Key = 1, Value = "p" }, new Row { Key = 2, Value = "q" } }, Props = new() { ["k"] = "1", ["old"] = "2" } };
        var after = new Item { Id = 5, Name = "b", AuthPassword = "y", Note = "n2", Tags = new[] { 2, 1 },
            Rows = new[] { new Row { Key = 1, Value = "p" }, new Row { Key = 2, Value = "r" } }, Props = new() { ["k"] = "1", ["new"] = "3" } };

        auditor.AuditUpdate(Area.Thing, "item5", before, after);

        var e = Assert.Single(auditor.Entries);
        Assert.Equal((AuditActionType.Update, 7, "item5"), (e.action, e.type, e.name));
        Assert.Equal("{\"Id\":5,\"Name\":\"a\",\"AuthPassword\":\"****\",\"Rows\":[{\"Value\":\"q\"}],\"Props\":{\"old\":\"2\"}}", e.prev);
        Assert.Equal("{\"Id\":5,\"Name\":\"b\",\"AuthPassword\":\"****\",\"Rows\":[{\"Value\":\"r\"}],\"Props\":{\"new\":\"3\"}}", e.next);
    }

    [Fact]
    public void Nothing_is_recorded_without_a_change_or_while_disabled()
    {
        var auditor = new Auditor();
        auditor.AuditUpdate(Area.Thing, "same", new Item { Id = 1, Name = "a", Tags = new[] { 1, 2 } }, new Item { Id = 1, Name = "a", Tags = new[] { 2, 1 } });
        // A null and an empty string count as no change.
        auditor.AuditUpdate(Area.Thing, "blank", (string)null, "");
        auditor.IsEnabled = false;
        auditor.AuditUpdate(Area.Thing, "off", new Item { Name = "a" }, new Item { Name = "b" });
        Assert.Empty(auditor.Entries);
    }

    public class Holder
    {
        public object Target { get; set; }
    }

    /// <summary>
    /// An IOMStorable inside an object-typed property must make AuditUpdate throw ArgumentException
    /// before anything is recorded.
    /// </summary>
    sealed class Stored : SOLLAVEX.Configuration.IOMStorable
    {
        public void Save() { }
    }

    [Fact]
    public void Configuration_objects_in_the_compared_values_are_refused()
    {
        var auditor = new Auditor();
        Assert.Throws<ArgumentException>(() => auditor.AuditUpdate(Area.Thing, "x", new Holder { Target = new Stored() }, new Holder { Target = new Stored() }));
        Assert.Empty(auditor.Entries);
    }

    [Fact]
    public void Create_delete_and_value_helpers_serialize_whole_values()
    {
        var auditor = new Auditor();
        auditor.AuditCreate(Area.Thing, "new", new Row { Key = 3, Value = "v" });
        auditor.AuditDelete(Area.Thing, "gone", new Row { Key = 4 });
        // A scalar is wrapped in an object keyed by the last argument, so false/true becomes
        // {"Enabled":false} and {"Enabled":true}.
        auditor.AuditUpdate(Area.Thing, "flag", false, true, "Enabled");
        auditor.AuditCreate(Area.Thing, "num", 42, "Count");
        // The user name makes the helper go through AuditMyPhone, which is why this tuple alone
        // has a user.
        auditor.AuditMyUpdate("100 Ann", Area.Thing, "mine", "old", "new", "Name");

        Assert.Equal(new (string, AuditActionType, int, string, string, string)[]
        {
            (null, AuditActionType.Create, 7, "new", null, "{\"Key\":3,\"Value\":\"v\"}"),
            (null, AuditActionType.Delete, 7, "gone", "{\"Key\":4,\"Value\":null}", null),
            (null, AuditActionType.Update, 7, "flag", "{\"Enabled\":false}", "{\"Enabled\":true}"),
            (null, AuditActionType.Create, 7, "num", null, "{\"Count\":42}"),
            ("100 Ann", AuditActionType.Update, 7, "mine", "{\"Name\":\"old\"}", "{\"Name\":\"new\"}"),
        }, auditor.Entries);
    }

    [Fact]
    public void Batch_delete_names_one_item_or_lists_several()
    {
        var auditor = new Auditor();
        // An empty list records nothing, one name is recorded as a plain delete of that name, and
        // several names become one entry named AuditMessage.MassDelete with the names as a JSON
        // array in prev.
        auditor.AuditBatchDelete(Area.Thing, new List<string>());
        auditor.AuditBatchDelete(Area.Thing, new List<string> { "ext1" });
        auditor.AuditBatchDelete(Area.Thing, new List<string> { "ext1", "ext2" });

        Assert.Equal(new (string, AuditActionType, int, string, string, string)[]
        {
            (null, AuditActionType.Delete, 7, "ext1", null, null),
            (null, AuditActionType.Delete, 7, AuditMessage.MassDelete, "[\"ext1\",\"ext2\"]", null),
        }, auditor.Entries);
    }
}
