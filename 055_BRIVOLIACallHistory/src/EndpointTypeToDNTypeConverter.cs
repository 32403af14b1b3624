/*
 * Maps call endpoint kinds, given as EndpointType values or as text codes, onto DNType categories.
 * Both Convert overloads use the same grouping, so several endpoint kinds share one category: the
 * two ring group kinds and paging groups all become RingGroup. Anything unmatched yields None.
 */
namespace _BRIVOLIA.CallHistory;

/// <summary>
/// Every value after None is a distinct power of two, yet each Convert call returns exactly one of
/// them.
/// </summary>
public enum DNType
{
    None = 0,
    Extension = 1,
    /// <summary>
    /// Queue
    /// </summary>
    Queue = 2,

    RingGroup = 4,

    /// <summary>
    /// IVR
    /// </summary>
    IVR = 8,
    Fax = 0x10,

    /// <summary>
    /// Instant conference
    /// </summary>
    Conference = 0x20,

    Parking = 0x40,

    ExternalLine = 0x80,

    /// <summary>
    /// Second name of ExternalLine, written by callers that test for an external party.
    /// </summary>
    External = ExternalLine,

    /// <summary>
    /// Voicemail box
    /// </summary>
    SpecialMenu = 0x100,
    Service = 0x200
}

public enum EndpointType
{
    /// <summary>
    /// Kind not known (e.g. a participant read from a recording's file name)
    /// </summary>
    Unknown = -1,
    Extension = 0,
    /// <summary>
    /// Direct line to PSTN
    /// </summary>
    Line = 1,
    GroupRA = 2,
    GroupH = 3,
    Queue = 4,
    VMail = 5,
    Ivr = 6,
    Fax = 7,
    /// <summary>
    /// Parking orbits
    /// </summary>
    ParkOrb = 8,
    ConfPlace = 9,
    PagingGroup = 10,
    /// <summary>
    /// Direct endpoint
    /// </summary>
    DirSip = 11,
    EndCall = 12,
    LineSet = 13,
    ServiceCall = 14,
    Invalid = 15,
    RoutePoint = 16,
    /// <summary>A queue's prompt being spoken to the caller.</summary>
    SPEAK_QUEUE_PROMPT = 44,
    /// <summary>A redirect of the call.</summary>
    REDIRECT = 45,
    /// <summary>
    /// LastValid is an alias with the value 11, the same as DirSip, so Convert maps it to
    /// Extension.
    /// </summary>
    LastValid = DirSip,

    // Names the call-history receiver (038) uses, written against another revision of this enum.
    // Those that name a kind above stand for its code, so Convert groups them the same way.
    User = Extension,
    ExtensionDn = Extension,
    Office = Extension,
    ExternalLine = Line,
    Trunk = LineSet,
    RingGroup = GroupRA,
    VoiceMail = VMail,
    Voicemail = VMail,
    IVR = Ivr,
    Parking = ParkOrb,
    ParkedCall = ParkOrb,
    Conference = ConfPlace,
    Service = ServiceCall,
    // Kinds of their own, numbered after the codes above.
    None = 17,
    Group = 19,
    ExtGroup = 20,
    GroupPilot = 21,
    QueueBackup = 22,
    QueueCall = 23,
    QueueOrRoute = 24,
    LongestWaitingAgent = 25,
    Pickup = 26,
    FollowMe = 27,
    SBC = 28,
    DN = 29,
    DN_anonymous = 30,
    PC_INITIATOR = 31,
    PhoneOut = 32,
    PhoneDevice = 33,
    MyPhoneAppDevice = 34,
    WebMeetingParticipant = 35,
    ServiceCode = 36,
    ServiceWithCode = 37,
    Feature = 38,
    PlayFile = 39,
    VmRecorder = 40,
    NullEp = 41,
    Other = 42,
    UNEXPLAINED_SOURCE = 43
}

public static class EndpointTypeToDNTypeConverter
{
    public static DNType Convert(EndpointType ept)
    {
        // EndCall, Invalid, RoutePoint and any undefined number cast to EndpointType fall through
        // to None.
        return ept switch
        {
            EndpointType.Extension or EndpointType.DirSip => DNType.Extension,
            EndpointType.Line or EndpointType.LineSet => DNType.ExternalLine,
            EndpointType.GroupRA or EndpointType.GroupH or EndpointType.PagingGroup => DNType.RingGroup,
            EndpointType.Queue => DNType.Queue,
            EndpointType.VMail => DNType.SpecialMenu,
            EndpointType.Ivr => DNType.IVR,
            EndpointType.Fax => DNType.Fax,
            EndpointType.ParkOrb => DNType.Parking,
            EndpointType.ConfPlace => DNType.Conference,
            EndpointType.ServiceCall => DNType.Service,
            _ => DNType.None
        };
    }

    public static DNType Convert(string ept)
    {
        // Matching is exact and case-sensitive, so "Queue" or " queue" gives None, as does null.
        return ept switch
        {
            "extension" or "direct_sip" => DNType.Extension,
            "external_line_set" or "external_line" => DNType.ExternalLine,
            "ring_group_ring_all" or "ring_group_hunt" or "paging_group" => DNType.RingGroup,
            "queue" => DNType.Queue,
            "voicemail" => DNType.SpecialMenu,
            "ivr" => DNType.IVR,
            "fax" => DNType.Fax,
            "parking_orbit" => DNType.Parking,
            "conference" => DNType.Conference,
            "service_call" => DNType.Service,
            _ => DNType.None
        };
    }
}
