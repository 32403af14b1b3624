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
    extension = Extension,
    external = External,
    rebound = Boomerang,
    clbk_justcall = CallBack,
    NO_DESTINATION = None,
    DestTypeInternal = Extension,
    DestTypeVM = VoiceMail,
    DestTypeForwardToExternal = External,
    deflect = 100,
    internal_dn = 101,
    internal_blind = 102,
    internal_alt_destination = 103,
    group_pickup = 104,
    internal_confirm = 105,
    internal_concern = 106,
    DestTypeService = 107,
    // name of another revision (025)
    NONE = None,
    Ivr = IVR,
    Voicemail = VoiceMail,
}

public static class DestinationTypeNames
{
    /// <summary>The first declared name of the kind (the later names of a value are other revisions' aliases, which
    /// ToString may pick instead).</summary>
    public static string Name(this DestinationType type) =>
        typeof(DestinationType).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            .FirstOrDefault(f => (DestinationType)f.GetValue(null) == type)?.Name ?? type.ToString();
}
