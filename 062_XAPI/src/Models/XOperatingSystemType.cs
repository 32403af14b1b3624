/*
 * The operating system the phone system runs on; Unknown is zero.
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "OperatingSystemType")]
    public enum XOperatingSystemType
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Linux,
        [EnumMember]
        Windows
    }
}
