// Stand-in for the configuration object model: kind of a schedule (hours of a rule or group).
namespace SOLLAVEX.Configuration;

public enum RuleHoursType
{
    OfficeHours,
    Custom,
    /// <summary>Hours with no break (a break-time schedule that never applies).</summary>
    NoBreak,
    /// <summary>Always open.</summary>
    Open,
    /// <summary>Same as Open.</summary>
    AlwaysOpen = Open,
    OutOfHours,
    Work,
    ExplicitOffice,
    NotAWorkingHours,
    InBrake,
    False,
    True,
    businessHours1,
    businessHours2,
    businessHours3,
    businessHours4,
    afterHours2,
    afterHours3,
    afterHours4,
    g,
    AllHours = Open,
    HoursTypeIndividualHours,
    HoursTypeIndividualHoursWithHoliday,
    HoursTypeOfficeHours = OfficeHours,
}
