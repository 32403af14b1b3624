// Stand-in for the configuration object model: a voice codec.
namespace SOLLAVEX.Configuration;

public class Codec : OMObject
{
    /// <summary>The codec's name as SDP gives it (PCMU, G722, opus...).</summary>
    public string RFCName { get => Get<string>(); set => Set(value); }

    public string Name { get => Get<string>(); set => Set(value); }
}
