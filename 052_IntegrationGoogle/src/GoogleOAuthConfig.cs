/*
 * Holds the sign-in client settings, which are read-only after construction, with a callback path,
 * and decides whether sign-in is fully configured.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Integration.Google;

public class GoogleOAuthConfiguration
{
    public const string CallbackPath = "/oauth2google";

    public GoogleOAuthConfiguration() : this(string.Empty, string.Empty, false)
    {
    }

    /// <summary>
    /// The deserializer matches these parameters to the JSON properties by name, so renaming a
    /// parameter without its property breaks loading.
    /// </summary>
    [JsonConstructor]
    public GoogleOAuthConfiguration(
        string clientId,
        string clientSecret,
        bool isExtensionSignInEnabled
        )
    {
        // A missing or null JSON value becomes an empty string, so the properties are never null.
        ClientId = clientId ?? string.Empty;
        ClientSecret = clientSecret ?? string.Empty;
        IsExtensionSignInEnabled = isExtensionSignInEnabled;
    }

    [Required]
    [JsonPropertyName(nameof(IsExtensionSignInEnabled))]
    public bool IsExtensionSignInEnabled { get; }

    [Required]
    [JsonPropertyName(nameof(ClientId))]
    public string ClientId { get; }

    [Required]
    [JsonPropertyName(nameof(ClientSecret))]
    public string ClientSecret { get; }
}

public static class OAuthConfigurationExtensions
{
    /// <summary>
    /// All three must hold: a client ID and secret set but the flag off gives false, as does the
    /// flag on with an empty secret.
    /// </summary>
    public static bool IsSignInConfigured(this GoogleOAuthConfiguration configuration)
    {
        return !string.IsNullOrEmpty(configuration.ClientId) &&
               !string.IsNullOrEmpty(configuration.ClientSecret) && configuration.IsExtensionSignInEnabled;
    }
}
