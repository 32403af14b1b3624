// Stand-in for the configuration object model: how an extension is found busy.
namespace SOLLAVEX.Configuration;

public enum BusyDetectionType
{
    Available,
    UsePBXStatus,
    phone = Available,
    network = UsePBXStatus,
}
