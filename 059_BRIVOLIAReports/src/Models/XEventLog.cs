/*
 * Holds one event log entry: its type, event id, message, group number and name, parameter array,
 * source and generation time. It is readable by Entity Framework Core through Column attributes
 * and serializable through DataContract attributes.
 */
using _BRIVOLIA.Reports.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace _BRIVOLIA.Reports.Models;

/// <summary>
/// DataContract Name sets the contract name to EventLog, and only properties marked [DataMember]
/// are serialized. A new property needs that attribute to appear in serialized output.
/// </summary>
[DataContract(Name = "EventLog")]
public class XEventLog
{
    [DataMember] [Key] [Column("ideventlog")] public int?      Id { get; set; }
    [DataMember] [Column("entrytype")]        public XEventLogType? Type { get; set; }
    [DataMember] [Column("eventid")]          public int?      EventId { get; set; }
    [DataMember] [Column("message")]          public string?   Message { get; set; }
    /// <summary>
    /// The property Group binds to group_dn only through its Column attribute.
    /// </summary>
    [DataMember] [Column("group_dn")]         public string?   Group { get; set; }
    [DataMember] [Column("group_name")]       public string?   GroupName { get; set; }
    [DataMember] [Column("params")]           public string[]? Params { get; set; }
    [DataMember] [Column("source")]           public string?   Source { get; set; }
    [DataMember] [Column("timegenerated")]    public DateTimeOffset? TimeGenerated { get; set; }
}
