// Stand-in for the configuration object model: a digital receptionist (IVR).
namespace SOLLAVEX.Configuration;

public class IVR : DN
{
    /// <summary>Seconds to wait for the caller's input.</summary>
    public int Timeout { get => Get<int>(); set => Set(value); }
}
