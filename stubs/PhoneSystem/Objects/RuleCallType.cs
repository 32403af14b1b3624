// Stand-in for the configuration object model: which calls a rule applies to (any, internal,
// external...), as the object a rule's conditions hold.
namespace SOLLAVEX.Configuration;

public sealed record RuleCallType(RuleCallTypeType Type);
