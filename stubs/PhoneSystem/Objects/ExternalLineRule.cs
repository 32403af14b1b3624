// Stand-in for the configuration object model: an inbound rule of an external line: what it
// matches, its hours and where it sends calls.
namespace SOLLAVEX.Configuration;

public class ExternalLineRule : OMObject, ICalendarHolder
{
    public ExternalLine Line { get => GetRef<ExternalLine>(); set => SetRef(value); }

    /// <summary>What the condition matches (a number or range).</summary>
    public string Data { get => Get<string>(); set => Set(value); }

    public string CustomData { get => Get<string>(); set => Set(value); }

    public string RuleName { get => Get<string>(); set => Set(value); }

    public RuleConditions Conditions => GetChild<RuleConditions>();

    public RuleDestinations ForwardDestinations => GetChild<RuleDestinations>();

    public Schedule Hours { get => GetSchedule() ?? new Schedule(RuleHoursType.OfficeHours); set => SetSchedule(value); }

    /// <summary>The rule routes calls coming in over its line.</summary>
    public bool IsInboundRule() => Line != null;
}
