// Stand-in for the configuration object model: where a call is routed.
namespace SOLLAVEX.Configuration;

public enum DestinationType
{
    Unknown,
    None,
    Extension,
    External,
    VoiceMail,
    Group,
    Queue,
    Ringgroup,
    IVR,
    Nothing,
    FollowMeMsg,
    NamedLittleHelper,
    Message,
    CallBack,
    /// <summary>No time-based route applies: the call proceeds.</summary>
    ProceedWithNoExceptions = None,
    dtExternalNumber = External,
}
