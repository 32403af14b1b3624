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
    /// <summary>Rejects the call (a member rung directly, not through its forwarding).</summary>
    Reject,
    InternalUseDestination,
    /// <summary>A number dialled out as given (a caller of a voicemail message...).</summary>
    PstnSubscriber,
    Voicemail_Email,
    Speaker,
    Preset,
    /// <summary>Back to the DN that parked or transferred the call.</summary>
    Boomerang,
    /// <summary>A voice application (IVR kinds other than the menu).</summary>
    VR,
    RingGroup,
    Pin,
    PARK,
    Overflow,
    IvrMenu,
    Forward,
    DnTypeNumber,
    CHS,
    ActiveReception,
    Context,
    /// <summary>A web meeting (a call to the meeting portal).</summary>
    Meeting,
    /// <summary>A group of trunks, named by the external number (used by inbound rules).</summary>
    TrunkGroup,
    DestAnswering,
    DestConditionalChoice,
    DestExtension,
    DestExternal,
    DestHoliday,
    DestNone,
    DestRing,
    DestRingGroup,
    DestTransfer,
    DestVoicemail,
    DestWakeUp,
    ExtensionNumber,
    Mobile,
    NA,
    NoneType,
    RoutePoint,
    Fax,
    ProceedWithNoExceptions = None,
    dtExternalNumber = External,
    ExternalNumber = External,
    // name of another revision (025)
    NONE = None,
    Ivr = IVR,
    Voicemail = VoiceMail,
}
