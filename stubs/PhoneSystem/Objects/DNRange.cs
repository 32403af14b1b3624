// Stand-in for the configuration object model: a range of DN numbers an outbound rule applies to
// (kept in the rule).
namespace SOLLAVEX.Configuration;

public class DNRange : OMObject
{
    public string From { get => Get<string>(); set => Set(value); }

    public string To { get => Get<string>(); set => Set(value); }
}
