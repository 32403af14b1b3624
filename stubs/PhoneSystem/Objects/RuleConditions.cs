// Stand-in for the configuration object model: what an inbound rule matches (kept in the rule).
namespace SOLLAVEX.Configuration;

public class RuleConditions : OMObject
{
    public RuleCondition Condition { get => Get<RuleCondition>() ?? new(); set => Set(value); }
}

public class RuleCondition
{
    public RuleConditionType Type { get; set; }
}
