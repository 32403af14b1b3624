/*
 * A peer's group serialized as PeerGroup and keyed by GroupID; init-only setters fix each value
 * when the object is created.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace XAPI.Models;

[DataContract(Name = "PeerGroup")]
public class XPeerGroup
{
    [DataMember, Key] public int? GroupID { get; init; }
    
    [DataMember] public string? RoleName { get; init; }
    
    [DataMember] public string? Number { get; init; }

    [DataMember] public string? Name { get; init; }
}
