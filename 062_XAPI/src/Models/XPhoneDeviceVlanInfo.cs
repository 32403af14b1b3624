/*
 * VLAN options serialized as PhoneDeviceVlanInfo, pairing a VLAN ID and a priority each with min
 * and max bounds.
 */
using System.Runtime.Serialization;

namespace XAPI.Models;

[DataContract(Name = "PhoneDeviceVlanInfo")]
public class XPhoneDeviceVlanInfo
{
    [DataMember]
    public bool? Configurable { get; set; }

    [DataMember]
    public PhoneDeviceVlanType? Type { get; set; }

    [DataMember]
    public bool? Enabled { get; set; }

    [DataMember]
    public int? VlanId { get; set; }

    [DataMember]
    public int? VlanIdMin { get; set; }

    [DataMember]
    public int? VlanIdMax { get; set; }

    /// <summary>
    /// The priority flag and bounds are non-nullable, so they default to false and 0 when unset.
    /// </summary>
    [DataMember]
    public bool PriorityConfigurable { get; set; }

    [DataMember]
    public int? Priority { get; set; }

    [DataMember]
    public int PriorityMin { get; set; }

    [DataMember]
    public int PriorityMax { get; set; }
}
