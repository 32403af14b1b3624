// Stand-in for the configuration object model: the kind of a schedule as an object (Schedule.HoursType).
namespace SOLLAVEX.Configuration;

public sealed record RuleHourType(RuleHoursType Type);
