/*
 * Reports whether web client sign-in is on: the stored OAuth settings need a client ID, a client
 * secret and extension sign-in enabled.
 */
using Integration.Google.Configuration;

namespace Integration.Google
{
    public static class GoogleConfigurationRepositoryExtensions
    {
        public static bool IsWebclientSignInEnabled(this IGoogleConfigurationRepository google)
        {
            return OAuthConfigurationExtensions.IsSignInConfigured(google.OAuthConfiguration)
                && google.OAuthConfiguration.IsExtensionSignInEnabled;
        }
    }
}
