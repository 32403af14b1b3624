/*
 * Builds website link configuration for a route and looks up or checks DNs by name.
 */
using XAPI.Models;
using SOLLAVEX.Configuration;

namespace ManagementConsoleJS.Services
{
    public interface ILiveChatConfigurationService
    {
        XWebsiteLink ConfigurationFactory(string route);
        DN GetDn(string name);
        bool Has(string name);
    }
}
