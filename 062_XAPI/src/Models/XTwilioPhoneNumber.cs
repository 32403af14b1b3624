/*
 * A phone number the provider offers for a new trunk, and whether it already belongs to the trunk.
 */
using System.Runtime.Serialization;

namespace XAPI.Models;

[DataContract(Name = "TwilioPhoneNumber")]
public class XTwilioPhoneNumber
{
    [DataMember]
    public string Sid { get; set; }

    [DataMember]
    public string FriendlyName { get; set; }

    [DataMember]
    public string PhoneNumber { get; set; }

    [DataMember]
    public bool IsInTrunk { get; set; }
}
