/*
 * The Google sign-in configuration service: registered (auto-activated) so that it keeps the
 * "Google" authentication scheme in step with the Google OAuth settings.
 */
namespace ManagementConsoleJS.OpenIdConnect
{
    public interface IGoogleConfigurationService
    {
    }
}
