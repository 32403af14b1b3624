/*
 * Where the live-chat greeting shows.
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "LiveChatGreeting")]
    public enum XLiveChatGreeting
    {
        [EnumMember]
        DesktopAndMobile
    }
}
