/*
 * Where the minimized live-chat window sits.
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "LiveChatMinimizedStyle")]
    public enum XLiveChatMinimizedStyle
    {
        [EnumMember]
        BottomRight,
        [EnumMember]
        CallMeButtonAndAvatar
    }
}
