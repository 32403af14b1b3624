/*
 * Looks up the DN configured for a click-to-call ID.
 */
using SOLLAVEX.Configuration;

namespace ManagementConsoleJS.Services
{
    public interface ICallUsCacheService
    {
        DN GetClicktoCallDN(string c2cid);
    }
}
