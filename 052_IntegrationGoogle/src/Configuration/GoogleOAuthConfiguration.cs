/*
 * Holds the captcha site key, counted as enabled whenever it isn't blank, plus source-generated
 * JSON metadata for the OAuth settings.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Integration.Google.Configuration;

public record RecaptchaConfiguration
{
    public bool IsEnabled => !string.IsNullOrWhiteSpace(SiteKey);

    [Required]
    public string SiteKey { get; set; } = null!;
}

[JsonSerializable(typeof(GoogleOAuthConfiguration))]
partial class GoogleOAuthConfigurationJsonContext : JsonSerializerContext { }
