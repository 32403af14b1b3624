// Stand-in for the configuration object model: a key option of an IVR (embedded in it).
namespace SOLLAVEX.Configuration;

public class IVRForward : OMObject
{
    public DN ForwardDN { get => GetRef<DN>(); set => SetRef(value); }
}
