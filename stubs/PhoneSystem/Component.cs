// Stand-in for the phone system's configuration library: the names of the components that report
// events to the event log (the source of ReportLogEvent).
namespace SOLLAVEX.Configuration;

public static class Component
{
    public const string WebManager = "Web Manager";
}
