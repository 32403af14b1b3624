/*
 * Describes one VoIP provider template by id, name, template type and country list. Every field is
 * [Required], so validation rejects a null value for any of them.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using SOLLAVEX.Configuration.Templates;

namespace XAPI.Models
{
    [DataContract(Name = "VoipProvider")]
    public class XVoipProvider
    {
        [DataMember]
        [Required]
        public string? Id { get; set; }

        [DataMember]
        [Required]
        public string? Name { get; set; }

        [DataMember]
        [Required]
        public TemplateType? Type { get; set; }

        [DataMember]
        [Required]
        public string[]? Countries { get; set; }
    }
}
