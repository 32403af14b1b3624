// Stand-in for the configuration object model: which address a provider registration puts in its Contact header.
namespace SOLLAVEX.Configuration;

public enum IPInRegistrationContactType
{
    Anonymous,
    External,
    Internal,
    Specified,
    WSSync,
    Original,
    /// <summary>The provider's default.</summary>
    Default,
    /// <summary>The local address of this machine.</summary>
    LocalMachine,
    Auto,
    Force,
    None,
    Use,
    UseOnlyLocalIPAddress,
}
