// Stand-in for the configuration object model: an audio feed (music source, playlist).
namespace SOLLAVEX.Configuration;

public class AudioFeed : OMObject
{
}
