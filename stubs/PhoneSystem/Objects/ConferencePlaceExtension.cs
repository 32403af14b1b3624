// Stand-in for the configuration object model: the conference place (audio conferencing number).
namespace SOLLAVEX.Configuration;

public class ConferencePlaceExtension : DN
{
}
