/*
 * Finds the route point for a call flow app by its app id.
 */
using SOLLAVEX.Configuration;

namespace XAPI.Services
{
    public interface ICallFlowAppLookup
    {
        RoutePoint GetApp(string appId);
    }
}
