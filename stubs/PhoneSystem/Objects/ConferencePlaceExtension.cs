// Stand-in for the configuration object model: the conference place (audio conferencing number).
namespace SOLLAVEX.Configuration;

public class ConferencePlaceExtension : DN
{
    /// <summary>The conference place reached from outside (through a gateway).</summary>
    public bool IsGateway { get => Get<bool>(); set => Set(value); }
}
