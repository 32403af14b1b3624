/*
 * The icon of the live-chat button.
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "LiveChatButtonIconType")]
    public enum XLiveChatButtonIconType
    {
        [EnumMember]
        Default
    }
}
