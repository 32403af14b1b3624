/*
 * How an IP blocklist entry blocks: a plain entry, or a gateway entry (stored block type 1).
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "BlockType")]
    public enum XBlockType
    {
        [EnumMember]
        Normal,
        [EnumMember]
        Gateway
    }
}
