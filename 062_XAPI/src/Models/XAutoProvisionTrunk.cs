/*
 * Carries the array of phone numbers offered for trunk provisioning, under the contract name
 * AutoProvisionTrunk.
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "AutoProvisionTrunk")]
    public class XAutoProvisionTrunk
    {
        [DataMember()]
        [XAPI.Serialization.ConverterIgnore]
        public XTwilioPhoneNumber[] AvailableNumbers { get; set; }
    }
}
