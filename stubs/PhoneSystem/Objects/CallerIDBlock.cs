// Stand-in for the configuration object model: a caller number whose inbound calls the tenant blocks.
namespace SOLLAVEX.Configuration;

public class CallerIDBlock : OMObject
{
}
