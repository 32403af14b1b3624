/*
 * Exposes the current general and OAuth configurations, each with its own overloaded save method
 * and change event, plus a check on whether a given extension is allowed.
 */
namespace Integration.Google;

public interface IGoogleConfigurationRepository
{
    event EventHandler<Configuration.GoogleConfiguration> ConfigurationChanged;
    Configuration.GoogleConfiguration Configuration { get; }
    void SaveConfiguration( Configuration.GoogleConfiguration config );

    event EventHandler<Configuration.GoogleOAuthConfiguration> OAuthConfigurationChanged;
    Configuration.GoogleOAuthConfiguration OAuthConfiguration { get; }
    void SaveConfiguration( Configuration.GoogleOAuthConfiguration config );

    bool IsExtensionAllowed( SOLLAVEX.Configuration.Extension dn );
}
