// Stand-in for the configuration object model: an object with its own hours.
namespace SOLLAVEX.Configuration;

public interface ICalendarHolder
{
    Schedule Hours { get; set; }
}
