/*
 * Keeps the general and the sign-in settings, each stored as a JSON phone system parameter. Both
 * are loaded at construction and reloaded when the phone system reports an update or delete of
 * their parameter. Each reload raises its change event, even when it falls back to defaults. The
 * save methods write the parameter and replace the property at once. One lock serializes the
 * reloads.
 */
using System;
using System.Text.Json;
using ExtensionUtils;
using Integration.Google.Configuration;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;

namespace Integration.Google.Configuration;

public sealed class GoogleConfigurationRepository : IGoogleConfigurationRepository, IDisposable
{

    /// <summary>
    /// Serializes the two reload methods, which may run from phone system events; the save methods
    /// do not take it.
    /// </summary>
    private readonly object locker = new object();
    private const string GoogleConfigurationParam = "GOOGLE_WORKSPACE_CONFIG";
    private const string GoogleOAuthConfigurationParam = "GOOGLE_CONFIG";
    private readonly ILogger<GoogleConfigurationRepository> logger;
    private readonly IPhoneSystem phoneSystem;

    public GoogleConfigurationRepository(
        IPhoneSystem phoneSystem,
        ILogger<GoogleConfigurationRepository> logger
        )
    {
        this.logger = logger;
        this.phoneSystem = phoneSystem;

        // Loading comes before the subscriptions, and no handler can be attached yet, so the
        // change events raised here reach no one.
        ReadConfig();
        ReadOAuthConfig();
        this.phoneSystem.Updated += OnPhoneSystemChanged;
        this.phoneSystem.Deleted += OnPhoneSystemChanged;
    }

    public GoogleConfiguration Configuration { get; private set; } = new GoogleConfiguration();

    public GoogleOAuthConfiguration OAuthConfiguration { get; private set; } = new GoogleOAuthConfiguration();

    public event EventHandler<GoogleConfiguration>? ConfigurationChanged;
    public event EventHandler<GoogleOAuthConfiguration>? OAuthConfigurationChanged;

    /// <summary>
    /// Removes the handlers so the phone system's events stop calling into this instance.
    /// </summary>
    public void Dispose()
    {
        this.phoneSystem.Deleted -= OnPhoneSystemChanged;
        this.phoneSystem.Updated -= OnPhoneSystemChanged;
    }

    /// <summary>
    /// Raises no event itself. If the phone system reports this write as an update, the handler
    /// reads it back and raises ConfigurationChanged.
    /// </summary>
    public void SaveConfiguration(GoogleConfiguration config)
    {
        phoneSystem.SetParameter(GoogleConfigurationParam, JsonSerializer.Serialize(config));
        Configuration = config;
    }

    public void SaveConfiguration(GoogleOAuthConfiguration config)
    {
        phoneSystem.SetParameter(GoogleOAuthConfigurationParam, JsonSerializer.Serialize(config));
        OAuthConfiguration = config;
    }

    /// <summary>
    /// Unlike IsSignInConfigured, this does not check the client ID or secret: an extension with an
    /// email and SSO on is allowed once the flag is set.
    /// </summary>
    public bool IsExtensionAllowed(Extension dn)
    {
        return !string.IsNullOrEmpty(dn.EmailAddress) && OAuthConfiguration.IsExtensionSignInEnabled && dn.IsGoogleSSOEnabled();
    }

    private void ReadConfig()
    {
        lock (locker)
        {
            try
            {
                string? jsonString = phoneSystem.GetParameterValue(GoogleConfigurationParam);

                // A missing, empty or whitespace parameter, which is also what a deleted one
                // gives, resets to defaults.
                if (string.IsNullOrWhiteSpace(jsonString))
                {
                    Configuration = new GoogleConfiguration();
                }
                else
                {
                    // JSON that deserializes to null, such as the text "null", also falls back to
                    // defaults.
                    Configuration = JsonSerializer.Deserialize(jsonString, GoogleConfigurationJsonContext.Default.GoogleConfiguration) ?? new GoogleConfiguration();
                }
            }
            catch (Exception ex)
            {
                // Bad JSON resets to defaults and logs only the message. The change event below
                // still fires with those defaults.
                Configuration = new GoogleConfiguration();
                this.logger.LogError("{ErrorMessage}", ex.Message);
            }

            // The event is raised inside the lock, so a handler that waits on another thread doing
            // a reload would deadlock.
            ConfigurationChanged?.Invoke(this, Configuration);
        }
    }

    private void ReadOAuthConfig()
    {
        lock (locker)
        {
            try
            {
                string? jsonString = phoneSystem.GetParameterValue(GoogleOAuthConfigurationParam);

                if (string.IsNullOrWhiteSpace(jsonString))
                {
                    OAuthConfiguration = new GoogleOAuthConfiguration();
                }
                else
                {
                    // A JSON object missing fields still loads; missing strings become empty, so
                    // sign-in is not configured.
                    OAuthConfiguration = JsonSerializer.Deserialize(jsonString, GoogleOAuthConfigurationJsonContext.Default.GoogleOAuthConfiguration) ?? new GoogleOAuthConfiguration();
                }
            }
            catch (Exception ex)
            {
                OAuthConfiguration = new GoogleOAuthConfiguration();
                this.logger.LogError("{ErrorMessage}", ex.Message);
            }

            OAuthConfigurationChanged?.Invoke(this, OAuthConfiguration);
        }
    }

    private void OnPhoneSystemChanged(object? sender, NotificationEventArgs e)
    {
        // Other entity types are ignored.
        if (e.EntityName != "PARAMETER")
            return;
        // The cast assumes every parameter notification carries a Parameter object. Names are
        // compared case-sensitively, so only an exact match triggers a reload.
        Parameter p = (Parameter)e.ConfObject;
        if (p.Name.Equals(GoogleConfigurationParam, StringComparison.Ordinal))
            ReadConfig();

        if (p.Name.Equals(GoogleOAuthConfigurationParam, StringComparison.Ordinal))
            ReadOAuthConfig();
    }
}
