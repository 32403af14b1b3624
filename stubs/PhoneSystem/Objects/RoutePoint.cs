// Stand-in for the configuration object model: a route point (a number served by a call flow app).
namespace SOLLAVEX.Configuration;

public class RoutePoint : DN
{
}
