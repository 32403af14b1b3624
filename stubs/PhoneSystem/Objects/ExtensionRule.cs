// Stand-in for the configuration object model: a forwarding exception of an extension (embedded in
// it): where matching calls go.
namespace SOLLAVEX.Configuration;

public class ExtensionRule : OMObject
{
    /// <summary>The caller number the exception applies to.</summary>
    public string CallerID { get => Get<string>(); set => Set(value); }

    public Destination Forward => GetChild<Destination>();

    /// <summary>What the exception matches (the caller id).</summary>
    public string Data { get => CallerID; set => CallerID = value; }

    public RuleConditions Conditions => GetChild<RuleConditions>();

    public Schedule Hours { get => GetSchedule() ?? new Schedule(RuleHoursType.OfficeHours); set => SetSchedule(value); }
}
