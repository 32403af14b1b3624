// Stand-in for the configuration object model: a key option of an IVR (embedded in it).
namespace SOLLAVEX.Configuration;

public class IVRForward : OMObject
{
    public DN ForwardDN { get => GetRef<DN>(); set => SetRef(value); }

    /// <summary>The digit(s) pressed.</summary>
    public string Input { get => Get<string>(); set => Set(value); }

    public IVRForwardType ForwardType { get => Get<IVRForwardType>(); set => Set(value); }

    /// <summary>The prompt a custom entry plays, and the like.</summary>
    public string CustomData { get => Get<string>(); set => Set(value); }
}
