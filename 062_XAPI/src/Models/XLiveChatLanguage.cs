/*
 * The live-chat window's language; browser follows the visitor's browser.
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "LiveChatLanguage")]
    public enum XLiveChatLanguage
    {
        [EnumMember]
        browser
    }
}
