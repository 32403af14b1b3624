// Stand-in for the configuration object model: an audio feed (music source, playlist): its name
// what kind of source it plays and where that source is.
namespace SOLLAVEX.Configuration;

public class AudioFeed : OMObject
{
    public string Name { get => Get<string>(); set => Set(value); }

    public AudioFeedType Type { get => Get<AudioFeedType>(); set => Set(value); }

    /// <summary>Where the audio comes from: the playlist's folder or the live source.</summary>
    public string Source { get => Get<string>(); set => Set(value); }

    /// <summary>Whether the player levels the volume itself.</summary>
    public bool AutoGain { get => Get<bool>(); set => Set(value); }

    /// <summary>The loudest the player goes, in percent.</summary>
    public int MaxVolume { get => Get<int>(); set => Set(value); }
}
