// Stand-in for the configuration object model: a call park orbit.
namespace SOLLAVEX.Configuration;

public class ParkExtension : DN
{
}
