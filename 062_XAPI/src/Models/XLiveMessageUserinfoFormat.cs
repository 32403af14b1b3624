/*
 * How a live-chat message shows who wrote it.
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "LiveMessageUserinfoFormat")]
    public enum XLiveMessageUserinfoFormat
    {
        [EnumMember]
        Both
    }
}
