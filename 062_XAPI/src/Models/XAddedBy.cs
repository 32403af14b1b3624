/*
 * Who added an IP blocklist entry; Manual is zero, the others follow the stored codes 1 to 4.
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "AddedBy")]
    public enum XAddedBy
    {
        [EnumMember]
        Manual,
        [EnumMember]
        Mcu,
        [EnumMember]
        Webmeeting,
        [EnumMember]
        AutoBlacklist,
        [EnumMember]
        Whitelist
    }
}
