// Stand-in for the configuration object model: a voice codec.
namespace SOLLAVEX.Configuration;

public class Codec : OMObject
{
}
