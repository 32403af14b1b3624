/*
 * What a live-chat visitor must give before the chat starts; None is zero.
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "LiveChatAuthentication")]
    public enum XLiveChatAuthentication
    {
        [EnumMember]
        None,
        [EnumMember]
        Name,
        [EnumMember]
        Email,
        [EnumMember]
        Both
    }
}
