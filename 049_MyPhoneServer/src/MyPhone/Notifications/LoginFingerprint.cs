/*
 * Carries a client's name, version and human flag, mapped to camel-case JSON keys through
 * Newtonsoft.Json and marked required for DataAnnotations validation.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace MyPhone.Notifications
{
    public class LoginFingerprint
    {
        [Required]
        [JsonProperty("name")]
        public string Name { get; set; }

        [Required]
        [JsonProperty("version")]
        public string Version { get; set; }

        [Required]
        [JsonProperty("isHuman")]
        public bool IsHuman { get; set; }
    }
}
