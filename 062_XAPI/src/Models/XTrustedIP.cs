/*
 * Restriction kinds for a trusted IP entry: which IP family and which transport protocol are
 * matched, with Any at zero and therefore the default in both enums.
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "TypeOfIPDestriction")]
    public enum XTypeOfIPDestriction
    {
        [EnumMember] Any,
        [EnumMember] IPV4,
        [EnumMember] IPV6
    }

    [DataContract(Name = "TypeOfTransportRestriction")]
    public enum XTypeOfTransportRestriction
    {
        [EnumMember] Any,
        [EnumMember] UDP,
        [EnumMember] TCP,
        [EnumMember] TLS,
    }
}
