// Stand-in for the configuration object model: routes of an away extension's internal and
// external calls.
namespace SOLLAVEX.Configuration;

public class AwayRouting : OMObject
{
    public HoursDestination Internal => GetChild<HoursDestination>();

    public HoursDestination External => GetChild<HoursDestination>();
}
