// Stand-in for the configuration object model: what an IVR does with a call on timeout or a key.
namespace SOLLAVEX.Configuration;

public enum IVRForwardType
{
    None,
}
