// Stand-in for the configuration object model: how an extension is found busy.
namespace SOLLAVEX.Configuration;

public enum BusyDetectionType
{
    Available,
    UsePBXStatus,
    MultipleCallsOn,
    OffhookDetect,
    synchronous,
    phone = Available,
    network = UsePBXStatus,
}
