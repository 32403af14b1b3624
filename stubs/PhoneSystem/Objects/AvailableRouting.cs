// Stand-in for the configuration object model: routes of an available extension's calls that are
// not answered, meet a busy line or find no registered phone.
namespace SOLLAVEX.Configuration;

public class AvailableRouting : OMObject
{
    public CallTypeDestination NoAnswer => GetChild<CallTypeDestination>();

    public CallTypeDestination Busy => GetChild<CallTypeDestination>();

    public CallTypeDestination NotRegistered => GetChild<CallTypeDestination>();
}
