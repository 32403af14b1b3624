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
    /// <summary>Hours set per object (its own schedule).</summary>
    Advanced,
    HoursTypeIndividualHours,
    HoursTypeIndividualHoursWithHoliday,
    // kinds the user-client protocol names (049)
    SpecificHoursExcludingHolidays,
    OutOfSpecificHours,
    OutOfSpecificHoursIncludingHolidays,
    Never,
    BreakTime,
    /// <summary>Same as Open.</summary>
    AlwaysOpen = Open,
    /// <summary>Hours of the rule's own schedule.</summary>
    SpecificHours = Custom,
    OfficeHoursOnly = OfficeHours,
    // names of another revision (025)
    ANYTIME = Open,
    ALLWAYS_AVAILABLE = Open,
    SAME_AS_GROUP = OfficeHours,
    AllHours = Open,
    HoursTypeOfficeHours = OfficeHours,
    OutOfOfficeHours = OutOfHours,
}
