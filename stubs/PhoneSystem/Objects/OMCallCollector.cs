// Stand-in for the configuration object model: the collector of calls in progress, which gives a
// snapshot of one call (its legs grouped by call id) from the active connections in the store.
namespace SOLLAVEX.Configuration;

public class OMCallCollector
{
    public class CallStateSnapshot
    {
    }
}
