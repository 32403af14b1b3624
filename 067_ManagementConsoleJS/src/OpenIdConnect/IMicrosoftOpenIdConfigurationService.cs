/*
 * Exposes sign-in settings: whether sign-in is configured, its sync configuration, and a check of
 * whether a token's extension is allowed.
 */
using Graph.Access.Configuration;

namespace ManagementConsoleJS.OpenIdConnect
{
    public interface IMicrosoftOpenIdConfigurationService
    {
        bool IsExtensionAllowed(string token);
        ADUsersSyncConfiguration ExtensionSignIn { get; }
        bool IsSignInConfigured { get; }
    }
}
