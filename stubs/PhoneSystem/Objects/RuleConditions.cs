// Stand-in for the configuration object model: what an inbound rule matches (kept in the rule).
namespace SOLLAVEX.Configuration;

public class RuleConditions : OMObject
{
    public RuleCondition Condition { get => Get<RuleCondition>() ?? new(); set => Set(value); }

    /// <summary>When the rule applies (office hours, all hours, its own hours...).</summary>
    public RuleHoursType Hours { get => Get<RuleHoursType>(); set => Set(value); }

    /// <summary>Which calls the rule applies to.</summary>
    public RuleCallType CallType { get => Get<RuleCallType>() ?? new(RuleCallTypeType.ctAny); set => Set(value); }
}

public class RuleCondition
{
    public RuleCondition()
    {
    }

    /// <summary>A condition of the given type with its arguments (numbers or names it matches).</summary>
    public RuleCondition(RuleConditionType type, params string[] arguments)
    {
        Type = type;
        Arguments = arguments;
    }

    public RuleConditionType Type { get; set; }

    public string[] Arguments { get; set; } = [];
}
