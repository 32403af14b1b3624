/*
 * A trunk template's messaging (SMS) part: the provider, its type, whether outbound messages are routed and whether messaging is optional, and the variables it asks for.
 */
using System.Runtime.Serialization;

namespace XAPI.Models;

[DataContract(Name = "TrunkMessagingTemplate")]
public class XTrunkMessagingTemplate
{
    [DataMember]
    public string Provider { get; set; }

    [DataMember]
    public string Type { get; set; }

    [DataMember]
    public bool Outbound { get; set; }

    [DataMember]
    public bool Optional { get; set; }

    [DataMember]
    public XTrunkVariable[] MessagingVariables { get; set; }
}
