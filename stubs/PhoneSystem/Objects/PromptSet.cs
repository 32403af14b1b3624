// Stand-in for the configuration object model: a set of voice prompts (in a folder of its own).
namespace SOLLAVEX.Configuration;

public class PromptSet : OMObject
{
    public string PromptSetName { get => Get<string>(); set => Set(value); }

    public string Folder { get => Get<string>(); set => Set(value); }

    public string LanguageCode { get => Get<string>(); set => Set(value); }

    public string CultureCode { get => Get<string>(); set => Set(value); }

    public PromptSetType PromptSetType { get => Get<PromptSetType>(); set => Set(value); }

    public string Version { get => Get<string>(); set => Set(value); }

    public bool UseAlternateNumberPronunciation { get => Get<bool>(); set => Set(value); }

    public string Description { get => Get<string>(); set => Set(value); }

    public Prompt[] Prompts { get => GetChildren<Prompt>(); set => SetChildren(value); }

    public Prompt GetPromptByID(string id) => Prompts.FirstOrDefault(p => p.Name == id);

    public Prompt CreatePrompt(string name, string filename, string transcription) =>
        new() { Name = name, Filename = filename, Transcription = transcription };

    /// <summary>An empty prompt of this set, filled in by the caller.</summary>
    public Prompt CreatePrompt() => new();
}
