// Stand-in for the configuration object model: what an inbound rule matches on.
namespace SOLLAVEX.Configuration;

public enum RuleConditionType
{
    Any,
    /// <summary>The number the call was made to (DID).</summary>
    DID,
    /// <summary>The caller's number.</summary>
    CID,
    rtAlways,
    NoAnswer,
}
