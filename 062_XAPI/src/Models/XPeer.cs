/*
 * A directory peer serialized as Peer; every member is nullable, so any of them may be absent from
 * a payload.
 */
using System.Runtime.Serialization;
using Microsoft.OData.Edm;
using XAPI.Helpers;
using XAPI.Validators;

namespace XAPI.Models;

[DataContract(Name = "Peer")]
public record XPeer : XSnapshot, IPeerIdentity
{
    [DataMember] public XPeerType? Type { get; set; }

    [DataMember] public bool? Hidden { get; set; }
    
    [DataMember] public string? Name { get; set; }

    [DataMember][ShortString]
    public string? Number { get; set; }

    [DataMember] public XPeerGroup[]? MemberOf { get; set; }

    [DataMember] public XUserTag[]? Tags { get; set; }
}
