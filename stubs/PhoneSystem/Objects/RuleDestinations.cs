// Stand-in for the configuration object model: where an inbound rule sends calls in and out of
// office hours (kept in the rule).
namespace SOLLAVEX.Configuration;

public class RuleDestinations : OMObject
{
    public DestinationStruct OfficeHoursDestination { get => GetDestination(); set => SetDestination(value); }

    public DestinationStruct OutOfOfficeHoursDestination { get => GetDestination(); set => SetDestination(value); }

    /// <summary>Out of office hours calls go to OutOfOfficeHoursDestination.</summary>
    public bool AlterDestinationDuringOutOfOfficeHours { get => Get<bool>(); set => Set(value); }

    public bool AlterDestinationDuringHolidays { get => Get<bool>(); set => Set(value); }

    public DestinationStruct HolidaysDestination { get => GetDestination(); set => SetDestination(value); }
}
