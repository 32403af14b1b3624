/*
 * The two VLANs a desk phone can tag: its network (WAN) port's and its PC port's; the value picks
 * the template options vlanwan* or vlanpc*.
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "PhoneDeviceVlanType")]
    public enum PhoneDeviceVlanType
    {
        [EnumMember]
        WanPort,
        [EnumMember]
        PcPort
    }
}
