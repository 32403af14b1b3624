/*
 * OData entity "ActivityLogEvent": a timestamped, optional message keyed by a nullable Index.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace XAPI.Models;

[DataContract(Name = "ActivityLogEvent")]
public class XActivityLogEvent
{
    [DataMember]
    [Key]
    public ulong? Index { get; init; }

    [DataMember]
    public DateTimeOffset TimeStamp { get; init; }

    [DataMember]
    public string? Message { get; init; }
}
