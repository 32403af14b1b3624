/*
 * Extension methods that resolve the integration service address and supply constant provider
 * arguments to IIntegrationProvisionService. GetIntegrationUrl prefers the
 * INTEGRATION_URL_OVERRIDE parameter. The other helpers only pass a provider key or a path suffix
 * on to GetProvisionAccessToken and GetProvisionURL, so editing these strings changes which
 * provider or route is used.
 */
using Google.Apis.Admin.Directory.directory_v1;
using Microsoft.Identity.Client;
using XAPI.Extensions;
using System.Net.NetworkInformation;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Threading;

namespace XAPI.Services
{
    public static class IntegrationExtensions
    {
        private const string DefaultIntegrationUrl = "https://integrations.brivolia.com";

        public static string GetIntegrationUrl(this SOLLAVEX.Configuration.IPhoneSystem phoneSystem)
        {
            var IntegrationUrlImplement = phoneSystem.GetParameterValue("INTEGRATION_URL_OVERRIDE");
            // Example: an override of null or "" falls back to the built-in default; any other
            // value, including whitespace, is returned unchanged.
            return string.IsNullOrEmpty(IntegrationUrlImplement) ? DefaultIntegrationUrl : IntegrationUrlImplement;
        }

        #region General Provisioning Functions

        public static Task<string> GetMicrosoftAccessToken(this IIntegrationProvisionService integrationProvision, ClaimsPrincipal user, CancellationToken cancellationToken)
        {
            // Passes the provider key Microsoft365 along with the caller's user and token
            // unchanged.
            return integrationProvision.GetProvisionAccessToken("Microsoft365", user, cancellationToken);
        }

        public static Task<string> GetGoogleAccessToken(this IIntegrationProvisionService integrationProvision, ClaimsPrincipal user, CancellationToken cancellationToken)
        {
            return integrationProvision.GetProvisionAccessToken("GoogleWorkspace", user, cancellationToken);
        }

        public static string GetMicrosoftProvisionURL(this IIntegrationProvisionService integrationProvision, string accessToken, bool hasConfiguredRemoteStorageYet, string applicationId)
        {
            // Only the route suffix differs between the Microsoft and Google variants; the token,
            // storage flag and application id pass through unchanged.
            return integrationProvision.GetProvisionURL(accessToken, hasConfiguredRemoteStorageYet, applicationId, "/microsoft");
        }

        public static string GetGoogleProvisionURL(this IIntegrationProvisionService integrationProvision, string accessToken, bool hasConfiguredRemoteStorageYet, string applicationId)
        {
            return integrationProvision.GetProvisionURL(accessToken, hasConfiguredRemoteStorageYet, applicationId, "/google");
        }

        #endregion
    }
}
