// Stand-in for the configuration object model: voice prompt sets.
namespace SOLLAVEX.Configuration;

public partial class PhoneSystem
{
    public PromptSet[] GetPromptSets() => GetAll<PromptSet>();

    public Announcement[] GetAllAnnouncements() => GetAll<Announcement>();

    public AudioFeed[] GetAllAudioFeeds() => GetAll<AudioFeed>();

    /// <summary>A new (unsaved) prompt set.</summary>
    public PromptSet CreatePromptSet(string name, string folder, string languageCode, string cultureCode)
    {
        var set = New<PromptSet>();
        set.PromptSetName = name;
        set.Folder = folder;
        set.LanguageCode = languageCode;
        set.CultureCode = cultureCode;
        return set;
    }
}
