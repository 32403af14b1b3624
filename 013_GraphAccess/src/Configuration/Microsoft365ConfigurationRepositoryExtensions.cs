/*
 * Web-client sign-in counts as enabled when sign-in is configured, and in single-company mode SSO
 * for AD users must also be on.
 */
namespace Graph.Access.Configuration;

public static class Microsoft365ConfigurationRepositoryExtensions
{
    public static bool IsWebclientSignInEnabled(this IMicrosoft365ConfigurationRepository microsoft365ConfigurationRepository,
            bool isMulticompany)
    {
        var config = microsoft365ConfigurationRepository.ReadConfig();
        // Example: isMulticompany false, sign-in configured, EnableSSO false gives false; with
        // isMulticompany true, the SSO flag is ignored.
        return config.IsSignInConfigured(isMulticompany) && (isMulticompany || config.Public.ADUsers.EnableSSO);
    }
}
