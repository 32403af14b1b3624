/*
 * Kinds of peer a number stands for, as the peer lists and destinations report them; None is zero.
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "PeerType")]
    public enum XPeerType
    {
        [EnumMember]
        None,
        [EnumMember]
        Extension,
        [EnumMember]
        Queue,
        [EnumMember]
        RingGroup,
        [EnumMember]
        IVR,
        [EnumMember]
        Fax,
        [EnumMember]
        Conference,
        [EnumMember]
        Parking,
        [EnumMember]
        ExternalLine,
        [EnumMember]
        SpecialMenu,
        [EnumMember]
        Group,
        [EnumMember]
        RoutePoint
    }
}
