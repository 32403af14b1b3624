/*
 * Key and value pair used as a selectable option; both parts are required and each is limited by
 * the LongString validator.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models
{
    [DataContract(Name = "Choice")]
    public class XChoice
    {
        [DataMember]
        [Required]
        [LongString]
        public string? Key { get; set; }

        [DataMember]
        [Required]
        [LongString]
        public string? Value { get; set; }
    }
}
