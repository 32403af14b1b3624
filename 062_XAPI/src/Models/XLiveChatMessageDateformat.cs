/*
 * How a live-chat message shows its date and time.
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "LiveChatMessageDateformat")]
    public enum XLiveChatMessageDateformat
    {
        [EnumMember]
        Both
    }
}
