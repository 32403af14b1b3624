/*
 * Which channels a live-chat link offers.
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "LiveChatCommunication")]
    public enum XLiveChatCommunication
    {
        [EnumMember]
        PhoneAndChat,
        [EnumMember]
        ChatAndCall
    }
}
