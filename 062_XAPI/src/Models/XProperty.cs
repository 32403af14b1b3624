/*
 * Describes a named configuration property serialized as Property, keyed by Name, with an optional
 * description and a required value.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace XAPI.Models
{
    using XAPI.Validators;

    [DataContract(Name = "Property")]
    public class XProperty
    {
        [DataMember]
        [Required]
        [ShortString]
        [PropertyName]
        [Key]
        public string? Name
        {
            get;
            set;
        }

        [DataMember]
        [LongString]
        public string? Description
        {
            get;
            set;
        }

        /// <summary>
        /// Required rejects empty strings as well as null, and MaxLength counts characters, so
        /// Value may hold up to 131072 of them.
        /// </summary>
        [DataMember]
        [Required]
        [MaxLength(131072)]
        public string? Value
        {
            get;
            set;
        }
    }
}
