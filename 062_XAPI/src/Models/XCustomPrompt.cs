/*
 * Describes a custom audio prompt file, serialized as CustomPrompt.
 */
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

namespace XAPI.Models
{
    [DataContract(Name = "CustomPrompt")]
    public class XCustomPrompt
    {

        /// <summary>
        /// Filename is the entity key, so two prompts cannot share one filename.
        /// </summary>
        [DataMember]
        [Required]
        [Key]
        public string? Filename { get; set; }

        [DataMember]
        [Required]
        public XPromptType? PromptType { get; set; }

        [DataMember]
        [Required]
        public string? FileLink { get; set; }

        [DataMember]
        [Required]
        public string? DisplayName { get; set; }

        [DataMember]
        [Required]
        public bool? CanBeDeleted { get; set; }

        /// <summary>
        /// Fullpath is the only member without Required, so clients may leave it out.
        /// </summary>
        [DataMember]
        public string? Fullpath { get; set; }
    }
}
