// Stand-in for the configuration object model: one prompt of a prompt set (embedded in it).
namespace SOLLAVEX.Configuration;

public class Prompt : OMObject
{
    public string Name { get => Get<string>(); set => Set(value); }

    public string Filename { get => Get<string>(); set => Set(value); }

    public string Transcription { get => Get<string>(); set => Set(value); }

    /// <summary>The prompt's id within its set: its name (the object's own number stays OMObject.ID).</summary>
    public new string ID { get => Name; set => Name = value; }
}
