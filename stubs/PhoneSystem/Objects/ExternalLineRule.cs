// Stand-in for the configuration object model: an inbound rule of an external line.
namespace SOLLAVEX.Configuration;

public class ExternalLineRule : OMObject
{
    public ExternalLine Line { get => GetRef<ExternalLine>(); set => SetRef(value); }
}
