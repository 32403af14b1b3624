/*
 * JSON shape carrying the username, email and the user's change marker under the names id, email
 * and tag.
 */
using System.Text.Json.Serialization;

namespace ExtensionUtils.Passwords
{
    class ResetPasswordData
    {
        [JsonPropertyName("id")]
        public string? Username { get; set; }

        [JsonPropertyName("email")]
        public string? Email { get; set; }

        [JsonPropertyName("tag")]
        public string? LastUpdated { get; set; }
    }
}
