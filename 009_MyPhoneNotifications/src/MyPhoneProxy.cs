/*
 * Defines the enumerations that client notification messages carry between client and server. Each
 * is marked as a protobuf-net contract, so its members travel as their integer numbers and the
 * Name strings label them in any generated schema. The types hold no state and call nothing; other
 * message types use them as field types. Only the number goes on the wire, so the numbers must
 * stay fixed and agree with the server, while a C# identifier can be renamed without changing the
 * encoded bytes. C# gives any unset enum field the value zero, so the member that holds zero,
 * where there is one, is what a fresh message reports.
 */
namespace MyPhone.Notifications
{
    /// <summary>
    /// Zero is WRTCTerminate, so a newly created field reads as WRTCTerminate until it is set.
    /// WRTCInitial has the highest number, 10, so match members by name rather than by numeric
    /// range.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = "WebRTCEndpointSDPState")]
    public enum WebRTCEndpointSDPState
    {

        [global::ProtoBuf.ProtoEnum(Name = "WRTCTerminate")]
        WRTCTerminate = 0,
        [global::ProtoBuf.ProtoEnum(Name = "WRTCOffer")]
        WRTCOffer = 1,
        [global::ProtoBuf.ProtoEnum(Name = "WRTCAnswer")]
        WRTCAnswer = 2,
        [global::ProtoBuf.ProtoEnum(Name = "WRTCConfirm")]
        WRTCConfirm = 3,
        [global::ProtoBuf.ProtoEnum(Name = "WRTCRequestForOffer")]
        WRTCRequestForOffer = 4,
        [global::ProtoBuf.ProtoEnum(Name = "WRTCReject")]
        WRTCReject = 5,
        [global::ProtoBuf.ProtoEnum(Name = "WRTCProcessingOffer")]
        WRTCProcessingOffer = 6,
        [global::ProtoBuf.ProtoEnum(Name = "WRTCPreparingOffer")]
        WRTCPreparingOffer = 7,
        [global::ProtoBuf.ProtoEnum(Name = "WRTCAnswerProvided")]
        WRTCAnswerProvided = 8,
        [global::ProtoBuf.ProtoEnum(Name = "WRTCConfirmed")]
        WRTCConfirmed = 9,
        [global::ProtoBuf.ProtoEnum(Name = "WRTCInitial")]
        WRTCInitial = 10,
    }

    /// <summary>
    /// The numbers make WebRTCHoldState_BOTH equal to HELD | HOLD (1 | 2 = 3), so a bit test for
    /// either of those two succeeds on BOTH. NOHOLD is zero and is the default.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = "WebRTCHoldState")]
    public enum WebRTCHoldState
    {

        [global::ProtoBuf.ProtoEnum(Name = "WebRTCHoldState_NOHOLD")]
        WebRTCHoldState_NOHOLD = 0,
        [global::ProtoBuf.ProtoEnum(Name = "WebRTCHoldState_HELD")]
        WebRTCHoldState_HELD = 1,
        [global::ProtoBuf.ProtoEnum(Name = "WebRTCHoldState_HOLD")]
        WebRTCHoldState_HOLD = 2,
        [global::ProtoBuf.ProtoEnum(Name = "WebRTCHoldState_BOTH")]
        WebRTCHoldState_BOTH = 3,
    }

    /// <summary>
    /// No member is zero, yet default(MSEndpointType) is 0, so an unset field holds a value with no
    /// name and prints as "0". A switch over the four members needs a default branch to handle it.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = "MSEndpointType")]
    public enum MSEndpointType
    {

        [global::ProtoBuf.ProtoEnum(Name = "Local")]
        Local = 1,
        [global::ProtoBuf.ProtoEnum(Name = "External")]
        External = 2,
        [global::ProtoBuf.ProtoEnum(Name = "Stun")]
        Stun = 3,
        [global::ProtoBuf.ProtoEnum(Name = "Tunnel")]
        Tunnel = 4,
    }

    /// <summary>
    /// Each ProtoEnum Value repeats the C# number, 1 through 9. There is no zero member, so an
    /// unset HoursType holds 0, which matches none of them.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = "HoursType")]
    public enum HoursType
    {

        [global::ProtoBuf.ProtoEnum(Name = "AllHours", Value = 1)]
        AllHours = 1,
        [global::ProtoBuf.ProtoEnum(Name = "OfficeHours", Value = 2)]
        OfficeHours = 2,
        [global::ProtoBuf.ProtoEnum(Name = "OutOfOfficeHours", Value = 3)]
        OutOfOfficeHours = 3,
        [global::ProtoBuf.ProtoEnum(Name = "SpecificHours", Value = 4)]
        SpecificHours = 4,
        [global::ProtoBuf.ProtoEnum(Name = "SpecificHoursExcludingHolidays", Value = 5)]
        SpecificHoursExcludingHolidays = 5,
        [global::ProtoBuf.ProtoEnum(Name = "OutOfSpecificHours", Value = 6)]
        OutOfSpecificHours = 6,
        [global::ProtoBuf.ProtoEnum(Name = "OutOfSpecificHoursIncludingHolidays", Value = 7)]
        OutOfSpecificHoursIncludingHolidays = 7,
        [global::ProtoBuf.ProtoEnum(Name = "Never", Value = 8)]
        Never = 8,
        [global::ProtoBuf.ProtoEnum(Name = "BreakTime", Value = 9)]
        BreakTime = 9,
    }

    /// <summary>
    /// The members are numbered from zero with no gaps, so any named value v satisfies 0 &lt;= v
    /// &lt;= 5. VoiceMailFolder is what an unset field reports.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = "UsersFolder")]
    public enum UsersFolder
    {

        [global::ProtoBuf.ProtoEnum(Name = "VoiceMailFolder")]
        VoiceMailFolder = 0,
        [global::ProtoBuf.ProtoEnum(Name = "RecordingFolder")]
        RecordingFolder = 1,
        [global::ProtoBuf.ProtoEnum(Name = "ConfigurationFolder")]
        ConfigurationFolder = 2,
        [global::ProtoBuf.ProtoEnum(Name = "GreetingsFolder")]
        GreetingsFolder = 3,
        [global::ProtoBuf.ProtoEnum(Name = "NotificationsFolder")]
        NotificationsFolder = 4,
        [global::ProtoBuf.ProtoEnum(Name = "GroupPrompts")]
        GroupPrompts = 5,
    }

    /// <summary>
    /// BOTH_CONNECTIONS is 3, the bitwise OR of THIS_CONNECTION (1) and OTHER_CONNECTION (2). So
    /// (value &amp; OTHER_CONNECTION) != 0 holds for both OTHER_CONNECTION and BOTH_CONNECTIONS.
    /// Zero is not defined.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = "OptConnectParticipant")]
    public enum OptConnectParticipant
    {

        [global::ProtoBuf.ProtoEnum(Name = "THIS_CONNECTION", Value = 1)]
        THIS_CONNECTION = 1,
        [global::ProtoBuf.ProtoEnum(Name = "OTHER_CONNECTION", Value = 2)]
        OTHER_CONNECTION = 2,
        [global::ProtoBuf.ProtoEnum(Name = "BOTH_CONNECTIONS", Value = 3)]
        BOTH_CONNECTIONS = 3,
    }

    /// <summary>
    /// The members start at 1 with no zero, so an unset SortContactsBy is 0 and names none of
    /// FirstName, LastName or Number.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = "SortContactsBy")]
    public enum SortContactsBy
    {

        [global::ProtoBuf.ProtoEnum(Name = "FirstName")]
        FirstName = 1,
        [global::ProtoBuf.ProtoEnum(Name = "LastName")]
        LastName = 2,
        [global::ProtoBuf.ProtoEnum(Name = "Number")]
        Number = 3,
    }

    /// <summary>
    /// Each value is a distinct power of two from 1 to 32, so several can be combined with bitwise
    /// OR into one mask: SBM_FirstName | SBM_Email gives 9. The type has no Flags attribute, so
    /// such a combination prints as 9 rather than as member names, and Enum.IsDefined returns false
    /// for it.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = "SearchByMask")]
    public enum SearchByMask
    {

        [global::ProtoBuf.ProtoEnum(Name = "SBM_FirstName", Value = 1)]
        SBM_FirstName = 1,
        [global::ProtoBuf.ProtoEnum(Name = "SBM_LastName", Value = 2)]
        SBM_LastName = 2,
        [global::ProtoBuf.ProtoEnum(Name = "SBM_Company", Value = 4)]
        SBM_Company = 4,
        [global::ProtoBuf.ProtoEnum(Name = "SBM_Email", Value = 8)]
        SBM_Email = 8,
        [global::ProtoBuf.ProtoEnum(Name = "SBM_ExtNumber", Value = 16)]
        SBM_ExtNumber = 16,
        [global::ProtoBuf.ProtoEnum(Name = "SBM_OtherNumber", Value = 32)]
        SBM_OtherNumber = 32,
    }

    /// <summary>
    /// FT_Uknown is zero, so an unset FileType reads as FT_Uknown rather than as any of the media
    /// kinds.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = "FileType")]
    public enum FileType
    {

        [global::ProtoBuf.ProtoEnum(Name = "FT_Uknown")]
        FT_Uknown = 0,
        [global::ProtoBuf.ProtoEnum(Name = "FT_Image")]
        FT_Image = 1,
        [global::ProtoBuf.ProtoEnum(Name = "FT_Audio")]
        FT_Audio = 2,
        [global::ProtoBuf.ProtoEnum(Name = "FT_Video")]
        FT_Video = 3,
    }

    /// <summary>
    /// The members are numbered 1 to 3 with matching ProtoEnum Values and no zero, so an unset
    /// action is 0 and selects none of the three.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = "FPStatusOverrideAction")]
    public enum FPStatusOverrideAction
    {

        [global::ProtoBuf.ProtoEnum(Name = "FPOverride_ResetOverrideProfile", Value = 1)]
        FPOverride_ResetOverrideProfile = 1,
        [global::ProtoBuf.ProtoEnum(Name = "FPOverride_SetAsOverrideProfile", Value = 2)]
        FPOverride_SetAsOverrideProfile = 2,
        [global::ProtoBuf.ProtoEnum(Name = "FPOverride_SetCurrentLeaveOverride", Value = 3)]
        FPOverride_SetCurrentLeaveOverride = 3,
    }

    /// <summary>
    /// After GHM_Default at zero, each member is a single bit (1, 2, 4, 8, 16), and the numbers in
    /// between have no name. For example, GHM_ForceOpened | GHM_ForceClosed gives 3, which matches
    /// no member and prints as "3".
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = "GroupHoursMode")]
    public enum GroupHoursMode
    {
        [global::ProtoBuf.ProtoEnum(Name = "GHM_Default")]
        GHM_Default = 0,
        [global::ProtoBuf.ProtoEnum(Name = "GHM_ForceOpened")]
        GHM_ForceOpened = 1,
        [global::ProtoBuf.ProtoEnum(Name = "GHM_ForceClosed")]
        GHM_ForceClosed = 2,
        [global::ProtoBuf.ProtoEnum(Name = "GHM_ForceBreak")]
        GHM_ForceBreak = 4,
        [global::ProtoBuf.ProtoEnum(Name = "GHM_ForceCustomOperator")]
        GHM_ForceCustomOperator = 8,
        [global::ProtoBuf.ProtoEnum(Name = "GHM_ForceHoliday")]
        GHM_ForceHoliday = 16,
    }

    /// <summary>
    /// Webmeeting is zero and is therefore the value of any unset profile field.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = "WebMeetingProfile")]
    public enum WebMeetingProfile
    {

        [global::ProtoBuf.ProtoEnum(Name = "Webmeeting")]
        Webmeeting = 0,
        [global::ProtoBuf.ProtoEnum(Name = "Webinar")]
        Webinar = 1,
    }

    /// <summary>
    /// Organizer is zero, so a role that was never assigned reads as Organizer. From the value
    /// alone it cannot be told apart from one explicitly set to Organizer.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = "WebMeetingRole")]
    public enum WebMeetingRole
    {

        [global::ProtoBuf.ProtoEnum(Name = "Organizer")]
        Organizer = 0,
        [global::ProtoBuf.ProtoEnum(Name = "Moderator")]
        Moderator = 1,
        [global::ProtoBuf.ProtoEnum(Name = "Participant")]
        Participant = 2,
    }

    /// <summary>
    /// FD_Disconnect is zero, so a destination type that was never assigned reads as FD_Disconnect.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = "ForwardDestinationType")]
    public enum ForwardDestinationType
    {

        [global::ProtoBuf.ProtoEnum(Name = "FD_Disconnect")]
        FD_Disconnect = 0,
        [global::ProtoBuf.ProtoEnum(Name = "FD_VoiceMail")]
        FD_VoiceMail = 1,
        [global::ProtoBuf.ProtoEnum(Name = "FD_Internal")]
        FD_Internal = 2,
        [global::ProtoBuf.ProtoEnum(Name = "FD_External")]
        FD_External = 3,
        [global::ProtoBuf.ProtoEnum(Name = "FD_Rebound")]
        FD_Rebound = 4,
        [global::ProtoBuf.ProtoEnum(Name = "FD_Deflect")]
        FD_Deflect = 5,
    }

    /// <summary>
    /// RA_Terminate is zero and is what an unassigned RejectAction holds.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = "RejectAction")]
    public enum RejectAction
    {

        [global::ProtoBuf.ProtoEnum(Name = "RA_Terminate")]
        RA_Terminate = 0,
        [global::ProtoBuf.ProtoEnum(Name = "RA_Busy")]
        RA_Busy = 1,
        [global::ProtoBuf.ProtoEnum(Name = "RA_NoAnswer")]
        RA_NoAnswer = 2,
    }

    /// <summary>
    /// UnknownQuality is zero and is the default. The names that mention You take 2 to 4, those
    /// that mention Party take 5 to 7, and the three that mention only Pbx take 8 to 10.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = "Quality")]
    public enum Quality
    {

        [global::ProtoBuf.ProtoEnum(Name = "UnknownQuality")]
        UnknownQuality = 0,
        [global::ProtoBuf.ProtoEnum(Name = "AllGood")]
        AllGood = 1,
        [global::ProtoBuf.ProtoEnum(Name = "NetworkToYou")]
        NetworkToYou = 2,
        [global::ProtoBuf.ProtoEnum(Name = "NetworkFromYou")]
        NetworkFromYou = 3,
        [global::ProtoBuf.ProtoEnum(Name = "NetworkYouAndPbx")]
        NetworkYouAndPbx = 4,
        [global::ProtoBuf.ProtoEnum(Name = "NetworkToParty")]
        NetworkToParty = 5,
        [global::ProtoBuf.ProtoEnum(Name = "NetworkFromParty")]
        NetworkFromParty = 6,
        [global::ProtoBuf.ProtoEnum(Name = "NetworkPartyAndPbx")]
        NetworkPartyAndPbx = 7,
        [global::ProtoBuf.ProtoEnum(Name = "ToPBx")]
        ToPBx = 8,
        [global::ProtoBuf.ProtoEnum(Name = "FromPbx")]
        FromPbx = 9,
        [global::ProtoBuf.ProtoEnum(Name = "FromToPbx")]
        FromToPbx = 10,
    }

    /// <summary>
    /// Start is zero, so an unassigned RecordingAction reads as Start and cannot be told apart from
    /// an explicit Start.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = "RecordingAction")]
    public enum RecordingAction
    {

        [global::ProtoBuf.ProtoEnum(Name = "Start")]
        Start = 0,
        [global::ProtoBuf.ProtoEnum(Name = "Stop")]
        Stop = 1,
        [global::ProtoBuf.ProtoEnum(Name = "Pause")]
        Pause = 2,
        [global::ProtoBuf.ProtoEnum(Name = "Resume")]
        Resume = 3,
    }

    /// <summary>
    /// The numbers rise 0, 1, 2 in the order NotDealt, Dealing, Dealt, and NotDealt is the unset
    /// default.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = "QueueCallDealStatus")]
    public enum QueueCallDealStatus
    {

        [global::ProtoBuf.ProtoEnum(Name = "NotDealt")]
        NotDealt = 0,
        [global::ProtoBuf.ProtoEnum(Name = "Dealing")]
        Dealing = 1,
        [global::ProtoBuf.ProtoEnum(Name = "Dealt")]
        Dealt = 2,
    }

    /// <summary>
    /// Mixed is its own member at 2, not the OR of AudioConference (0) and WebMeeting (1), so bit
    /// operations on those two can neither build nor detect it.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = "MeetingType")]
    public enum MeetingType
    {

        [global::ProtoBuf.ProtoEnum(Name = "AudioConference")]
        AudioConference = 0,
        [global::ProtoBuf.ProtoEnum(Name = "WebMeeting")]
        WebMeeting = 1,
        [global::ProtoBuf.ProtoEnum(Name = "Mixed")]
        Mixed = 2,
    }

    /// <summary>
    /// UnknownState is zero and is what a fresh LocalConnectionState holds.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = "LocalConnectionState")]
    public enum LocalConnectionState
    {

        [global::ProtoBuf.ProtoEnum(Name = "UnknownState")]
        UnknownState = 0,
        [global::ProtoBuf.ProtoEnum(Name = "Ringing")]
        Ringing = 1,
        [global::ProtoBuf.ProtoEnum(Name = "Dialing")]
        Dialing = 2,
        [global::ProtoBuf.ProtoEnum(Name = "Connected")]
        Connected = 3,
        [global::ProtoBuf.ProtoEnum(Name = "WaitingForNewParty")]
        WaitingForNewParty = 4,
        [global::ProtoBuf.ProtoEnum(Name = "TryingToTransfer")]
        TryingToTransfer = 5,
    }

    /// <summary>
    /// LCCT_NotAConference is zero, so a connection whose conference type is never set reads as not
    /// a conference. The other three members take 1 to 3.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = "LocalConnectionConferenceType")]
    public enum LocalConnectionConferenceType
    {

        [global::ProtoBuf.ProtoEnum(Name = "LCCT_NotAConference")]
        LCCT_NotAConference = 0,
        [global::ProtoBuf.ProtoEnum(Name = "LCCT_AdHocPublic")]
        LCCT_AdHocPublic = 1,
        [global::ProtoBuf.ProtoEnum(Name = "LCCT_AdHocPrivate")]
        LCCT_AdHocPrivate = 2,
        [global::ProtoBuf.ProtoEnum(Name = "LCCT_Scheduled")]
        LCCT_Scheduled = 3,
    }

}
