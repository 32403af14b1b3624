/*
 * How calls reach a call flow app: by its dial code, forwarded to it, or over a trunk.
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "CfaRoutingType")]
    public enum CfaRoutingType
    {
        [EnumMember]
        DialCode,
        [EnumMember]
        Forward,
        [EnumMember]
        Trunk
    }
}
