/*
 * Holds login details read with System.Text.Json under camel-case keys: session key, password
 * value, ADDP timeout, license data, version and welcome content. Members marked required must be
 * set in object initializers, and [Required] lets DataAnnotations validation reject missing
 * strings.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace MyPhone.Notifications
{
    public class LoginData
    {
        [Required]
        [JsonPropertyName("sessionKey")]
        public required string SessionKey { get; set; }

        [Required]
        [JsonPropertyName("pass")]
        public required string Pass { get; set; }

        /// <summary>
        /// [Required] on this non-nullable int is always satisfied, because an absent value is
        /// simply 0.
        /// </summary>
        [Required]
        [JsonPropertyName("addpTimeout")]
        public int AddpTimeout { get; set; }

        [JsonPropertyName("licenseType")]
        public int? LicenseType { get; set; }

        [Required]
        [JsonPropertyName("licenseProduct")]
        public required string LicenseProduct { get; set; }

        [JsonPropertyName("licenseExpiredAt")]
        public DateTime? LicenseExpiredAt { get; set; }

        [Required]
        [JsonPropertyName("version")]
        public required string Version { get; set; }

        [Required]
        [JsonPropertyName("welcome")]
        public LoginWelcome? Welcome { get; set; }
    }
}
