/*
 * Holds one named variable as a name and value pair. Both are [Required], so model validation
 * rejects a request that is missing either one.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models
{
    [DataContract(Name = "Variable")]
    public class XVariable
    {
        [DataMember]
        [Required]
        [ShortString]
        public string? Name { get; set; }

        [DataMember]
        [Required]
        [ShortString]
        public string? Value { get; set; }
    }
}
