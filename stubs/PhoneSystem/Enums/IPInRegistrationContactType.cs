// Stand-in for the configuration object model: which address a provider registration puts in its Contact header.
// Numbered as the provider templates' IpInContactReg codes, which the template reader casts and the
// trunk export writes (1, 2, 4); other revisions' names of the same settings stand beside them.
namespace SOLLAVEX.Configuration;

public enum IPInRegistrationContactType
{
    /// <summary>The provider's default: no address of its own.</summary>
    None,
    Force,
    Use,
    Specified,
    /// <summary>The local address of this machine.</summary>
    UseOnlyLocalIPAddress,
    External,
    Internal,
    WSSync,
    Original,
    Auto,
    // names of other revisions
    Anonymous = None,
    Default = None,
    LocalMachine = UseOnlyLocalIPAddress,
}
