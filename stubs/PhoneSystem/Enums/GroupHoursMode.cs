// Stand-in for the configuration object model: a group's office-hours state (Auto follows the schedules; the others are manual overrides).
namespace SOLLAVEX.Configuration;

[Flags]
public enum GroupHoursMode
{
    Auto = 0,
    Open = 1,
    Closed = 2,
    Break = 4,
    Holiday = 8,
    Custom = 16,
    PreferWork = Auto,
    ForceWork = Open,
    OutOfOfficeHours = Closed,
    InBrake = Break,
    ForceHoliday = Holiday,
    /// <summary>The group's custom prompt and operator until the override expires.</summary>
    CustomPromptAndRedirect = 32,
    normal = Auto,
    alwaysOffice = Open,
    alwaysOutOfOffice = Closed,
    alwaysBreakTime = Break,
    alwaysHoliday = Holiday,
}
