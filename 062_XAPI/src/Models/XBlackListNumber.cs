/*
 * A blocked caller number, keyed by Id, whose CallerId must be supplied while Description may be
 * left out.
 */
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;
using XAPI.Validators;

namespace XAPI.Models
{
    [DataContract(Name="BlackListNumber")]
    public class XBlackListNumber
    {
        [Key]
        [DataMember]
        [ShortString]
        public string Id { get; set; }

        /// <summary>
        /// Required also rejects empty and whitespace-only strings.
        /// </summary>
        [DataMember]
        [Required]
        [ShortString]
        public string CallerId { get; set; }

        [DataMember]
        [NRLongString]
        public string Description { get; set; }
    }
}
