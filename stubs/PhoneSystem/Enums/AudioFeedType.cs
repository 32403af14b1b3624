// Stand-in for the configuration object model: what an audio feed plays: a live source or
// recorded files (a playlist).
namespace SOLLAVEX.Configuration;

public enum AudioFeedType
{
    /// <summary>Not set yet (a new feed).</summary>
    None,
    Live,
    Recorded,
    /// <summary>A playlist played in random order.</summary>
    RandomFiles,
    /// <summary>A playlist played in folder order.</summary>
    OrderedFiles,
}
