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
    Auto,
    Force,
    None,
    Use,
    UseOnlyLocalIPAddress,
}
