// Stand-in for the configuration object model: kind of gateway behind an external line.
namespace SOLLAVEX.Configuration;

public enum GatewayType
{
    Gateway,
    BridgeSimpleExternal,
    BridgeSimpleInternal,
    Analog,
    BRI,
    T1,
    E1,
    External,
    GenericSIP,
    VoipProvider,
    FXO,
    T1US,
    Bridge,
    BridgeMaster,
    BridgeSlave,
    BridgeSlaveTunnel,
    BridgeSlaveNG,
    SDK2,
    Webmeeting,
    SimpleVoip,
    ISDN,
    AdvancedVoIP,
    BridgeSlaveOverTunnel = BridgeSlaveTunnel,
    WebMeetingBridge = Webmeeting,
}
