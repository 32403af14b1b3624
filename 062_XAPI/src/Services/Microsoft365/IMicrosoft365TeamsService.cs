/*
 * Teams helpers: checks a DNS record for an FQDN, builds a dial plan script from a code, an SBC
 * FQDN, an optional TLS port and an area code, and lists Azure user properties with a dynamic
 * flag.
 */
using System.Threading;
using System.Threading.Tasks;

namespace XAPI.Services.Microsoft365
{
    public interface IMicrosoft365TeamsService
    {
        Task<bool> CheckFqdnRecord(string fqdn, CancellationToken token);
        string GetDialPlanScript(string dialPlanCode, string sbcFqdn, int? tlsPort, string areaCode);
        (string name, string value, bool isDynamic)[] GetAzureUsersProperties();
    }
}
