/*
 * Request body that pairs a chat link value with a friendly name; both parts are required and must
 * each pass the LongString length check.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models
{
    [DataContract(Name = "ChatLinkNameValidation")]
    public class XChatLinkNameValidation
    {
        [Required]
        [DataMember]
        [LongString]
        public string? Pair { get; set; }

        [Required]
        [DataMember]
        [LongString]
        public string? FriendlyName { get; set; }
    }
}
