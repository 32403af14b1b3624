// Stand-in for the configuration object model: a forwarding exception of an extension (embedded in
// it): where matching calls go.
namespace SOLLAVEX.Configuration;

public class ExtensionRule : OMObject
{
    public Destination Forward => GetChild<Destination>();
}
