/*
 * The advanced settings of a live-chat link: channels offered, direct calls, queue ownership and the call window's title.
 */
using System.Runtime.Serialization;

namespace XAPI.Models;

[DataContract(Name = "LiveChatAdvancedSettings")]
public class XLiveChatAdvancedSettings
{
    [DataMember]
    public XLiveChatCommunication? CommunicationOptions { get; set; }

    [DataMember]
    public bool? EnableDirectCall { get; set; }

    [DataMember]
    public bool? IgnoreQueueOwnership { get; set; }

    [DataMember]
    public string? CallTitle { get; set; }
}
