// Stand-in for the configuration object model: which forwarding routing of an extension's profile applies.
namespace SOLLAVEX.Configuration;

public enum RoutingType
{
    AvailableRouting,
    AwayOutOfOfficeRouting,
    Static_destinations = AvailableRouting,
}
