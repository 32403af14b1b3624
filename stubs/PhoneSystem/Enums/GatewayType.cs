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
    FXS,
    Web,
    BridgeSlaveOverTunnel = BridgeSlaveTunnel,
    WebMeetingBridge = Webmeeting,
    Sip = GenericSIP,
    // names of other revisions (025)
    WebMeeting = Webmeeting,
    // name of another revision (020): the web-meeting bridge's gateway
    Native = Webmeeting,
    E_BRIDGE = BridgeMaster,
    E_SLAVE = BridgeSlave,
    E_SLAVE_SPECIFIC_HOST = BridgeSlaveTunnel,
    // names of another revision (062)
    MasterBridge = Bridge,
    Voip = VoipProvider,
}
