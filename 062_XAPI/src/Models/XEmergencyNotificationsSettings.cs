/*
 * Holds emergency alert settings: who receives chat alerts, the prompts to play, and a specified
 * recipient list. Every member is nullable, so any of them may be absent.
 */
using System.Runtime.Serialization;
using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

[DataContract(Name = "EmergencyNotificationsSettings")]
public class XEmergencyNotificationsSettings
{
    [DataMember]
    public XChatRecipientsType? ChatRecipients { get; set; }
    [DataMember, ConverterIgnore]
    public XPeer? EmergencyDNPrompt { get; set; }
    [DataMember, LongString]
    public string? EmergencyPlayPrompt { get; set; }
    [DataMember, LongString]
    public string? SpecifiedList { get; set; }
}
