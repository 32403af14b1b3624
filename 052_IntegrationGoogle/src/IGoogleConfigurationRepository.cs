/*
 * Exposes the current general and OAuth configurations, each with its own overloaded save method
 * and change event, plus a check on whether a given extension is allowed.
 */
namespace Integration.Google;

public interface IGoogleConfigurationRepository
{
    event EventHandler<GoogleConfiguration> ConfigurationChanged;
    GoogleConfiguration Configuration { get; }
    void SaveConfiguration( GoogleConfiguration config );

    event EventHandler<GoogleOAuthConfiguration> OAuthConfigurationChanged;
    GoogleOAuthConfiguration OAuthConfiguration { get; }
    void SaveConfiguration( GoogleOAuthConfiguration config );

    bool IsExtensionAllowed( SOLLAVEX.Configuration.Extension dn );
}
