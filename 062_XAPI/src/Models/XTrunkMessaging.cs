/*
 * A trunk's messaging (SMS) settings: on or off, provider, webhook, number length and the template's variables.
 */
using System.Runtime.Serialization;

namespace XAPI.Models;

[DataContract(Name = "TrunkMessaging")]
public class XTrunkMessaging
{
    [DataMember]
    public bool Enabled { get; set; }

    [DataMember]
    public string? Provider { get; set; }

    [DataMember]
    public string? Webhook { get; set; }

    [DataMember]
    public bool? NumberLengthEnabled { get; set; }

    [DataMember]
    public int? NumberLength { get; set; }

    [DataMember]
    public Dictionary<string, object> Variables { get; set; }
}
