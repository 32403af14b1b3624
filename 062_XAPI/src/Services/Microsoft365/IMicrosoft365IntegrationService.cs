/*
 * Reads directory accounts from Microsoft 365: a paged search, filtered by user type, that returns
 * a batch together with the token for the next page, and a lookup by principal names.
 */
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using XAPI.Models.Microsoft365;

namespace XAPI.Services.Microsoft365
{
    public interface IMicrosoft365IntegrationService
    {
        Task<(XExternalAccount[], string)> GetUsersAsync( string nextPageToken, int count, string search, XTypeOfUser userMode, CancellationToken token);

        Task<XExternalAccount[]> GetUsersByPrincipalNamesAsync( string[] principalNames, CancellationToken token);
    }
}
