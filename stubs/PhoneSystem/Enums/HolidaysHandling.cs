// Stand-in for the configuration object model: whether office holidays change a DN's hours
// (IncludeActivityDefaults: taken from the group, the tenant or the hours type).
namespace SOLLAVEX.Configuration;

public enum HolidaysHandling
{
    IncludeActivityDefaults,
    Apply,
    Ignore,
    ApplyIfNoHoursRuleDefined,
    /// <summary>As the hours rule (the calendar hours type) defines it.</summary>
    ruleDefined = IncludeActivityDefaults,
    useHolidayRouteUseAfterhoursRoute = Apply,
    ignoreHolidays = Ignore,
    useHolidayRouteAlwaysRoute = ApplyIfNoHoursRuleDefined,
}
