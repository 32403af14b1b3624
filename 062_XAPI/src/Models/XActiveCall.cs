/*
 * OData entity "ActiveCall" keyed by Id. It holds the caller, callee, status, the time of the last
 * status change and an optional time the call was established. Caller, Callee, Status and
 * LastChangeStatus must be set when it is created.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace XAPI.Models;

[DataContract(Name = "ActiveCall")]
public class XActiveCall
{
    [DataMember]
    [Key]
    public int Id { get; init; }

    [DataMember]
    public required string Caller { get; init; }

    [DataMember]
    public required string Callee { get; init; }

    [DataMember]
    public required string Status { get; init; }

    [DataMember]
    public required DateTimeOffset LastChangeStatus { get; init; }

    [DataMember]
    public DateTimeOffset? EstablishedAt { get; init; }

    /// <summary>
    /// ServerNow is the only value that can still be set after construction; the rest are
    /// init-only.
    /// </summary>
    [DataMember]
    public DateTimeOffset ServerNow { get; set; }
}
