// Stand-in for the configuration object model: IPhoneSystem members of area Prompts (see PhoneSystem.Prompts.cs).
namespace SOLLAVEX.Configuration;

public partial interface IPhoneSystem
{
    PromptSet[] GetPromptSets();

    PromptSet CreatePromptSet(string name, string folder, string languageCode, string cultureCode);

    Announcement[] GetAllAnnouncements();

    AudioFeed[] GetAllAudioFeeds();
}
