/*
 * Chat log retention options. Null values skip the Range checks, so a request may omit any of them
 * and send only the flags it sets.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "ChatLogSettings")]
    public class XChatLogSettings
    {
        [DataMember]
        [Range(0, 365)]
        public int? AutoCloseDays { get; set; }

        [DataMember]
        [Range(0, 120)]
        public int? AutoClearMonths { get; set; }

        [DataMember]
        public bool? RemoteStorageEnabled { get; set; }
    }
}
