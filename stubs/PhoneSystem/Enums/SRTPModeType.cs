// Stand-in for the configuration object model: SRTP use of a gateway or provider.
namespace SOLLAVEX.Configuration;

public enum SRTPModeType
{
    Disabled,
    Required,
    Enabled,
    AllowSecure,
    DisableSRTP = Disabled,
    Mandatory = Required,
    Off = Disabled,
    // name of another revision (025)
    DISABLED = Disabled,
}
