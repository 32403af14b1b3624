/*
 * LLDP setting serialized as PhoneLldpInfo: a nullable configurable flag and a plain boolean
 * value.
 */
using System.Runtime.Serialization;

namespace XAPI.Models;

[DataContract(Name = "PhoneLldpInfo")]
public class XPhoneLldpInfo
{
    [DataMember]
    public bool? Configurable { get; set; }

    [DataMember]
    public bool Value { get; set; }
}
