// Stand-in for the configuration object model: one weekday's time window of a schedule.
namespace SOLLAVEX.Configuration;

public class HoursRange
{
    public DayOfWeek DayOfWeek { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
}
