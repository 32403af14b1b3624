// Stand-in for the configuration object model: what an audio feed plays: a live source or
// recorded files (a playlist).
namespace SOLLAVEX.Configuration;

public enum AudioFeedType
{
    Live,
    Recorded,
}
