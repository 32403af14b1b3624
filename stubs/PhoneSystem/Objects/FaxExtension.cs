// Stand-in for the configuration object model: a fax extension.
namespace SOLLAVEX.Configuration;

public class FaxExtension : DN
{
}
