// Stand-in for the configuration object model: what an inbound rule matches (kept in the rule).
namespace SOLLAVEX.Configuration;

public class RuleConditions : OMObject
{
    public RuleCondition Condition { get => Get<RuleCondition>() ?? new(); set => Set(value); }

    public RuleCallType CallType { get => Get<RuleCallType>() ?? new(); set => Set(value); }

    /// <summary>Kind of the hours the rule applies in.</summary>
    public RuleHoursType Hours { get => Get<RuleHoursType>(); set => Set(value); }
}

public class RuleCondition
{
    public RuleConditionType Type { get; set; }
}

public class RuleCallType
{
    public RuleCallTypeType Type { get; set; }
}
