// Stand-in for the configuration object model: destination at all hours and out of office hours.
namespace SOLLAVEX.Configuration;

public class HoursDestination : OMObject
{
    public DestinationStruct AllHours { get => GetDestination(); set => SetDestination(value); }

    public DestinationStruct OutOfOfficeHours { get => GetDestination(); set => SetDestination(value); }

    /// <summary>Office hours are not applied: AllHours is used at all times.</summary>
    public bool OutOfHoursInactive { get => Get<bool>(); set => Set(value); }
}
