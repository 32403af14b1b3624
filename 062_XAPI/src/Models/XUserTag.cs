/*
 * Lists the tags a user can carry, serialized by name under UserTag; the values are implicit,
 * starting with MS at zero.
 */
using System.Runtime.Serialization;
using XAPI.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "UserTag")]
    public enum XUserTag
    {
        [EnumMember] MS,
        [EnumMember] Teams,
        [EnumMember] Google,
        [EnumMember] WakeUp,
        [EnumMember] FaxServer,
        [EnumMember] Principal
    }
}
