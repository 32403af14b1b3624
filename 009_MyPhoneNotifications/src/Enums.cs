/*
 * Declares the integer codes that both sides of the protocol write into protobuf-net messages:
 * kinds of change, call and conference states, chat message, delivery and recipient kinds, contact
 * sources and fields, calendar services and result codes. Each member carries a ProtoEnum whose
 * Name and Value repeat the C# name and number, so the attribute fixes the wire value, not member
 * order. Some types count upward and name one state each. Others use powers of two so that several
 * members fit in one integer mask. Only the numbers travel on the wire, so changing a Value breaks
 * decoding by a peer that still uses the old number.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;

namespace MyPhone.Notifications
{
    /// <summary>
    /// NoUpdates takes zero, so default(ActionType) is NoUpdates; the other four values are single
    /// choices, not bits.
    /// </summary>
    [ProtoContract(Name = "ActionType")]
	public enum ActionType
	{
		[ProtoEnum(Name = "NoUpdates", Value = 0)]
		NoUpdates = 0,
		[ProtoEnum(Name = "FullUpdate", Value = 1)]
		FullUpdate = 1,
		[ProtoEnum(Name = "Inserted", Value = 2)]
		Inserted = 2,
		[ProtoEnum(Name = "Updated", Value = 3)]
		Updated = 3,
		[ProtoEnum(Name = "Deleted", Value = 4)]
		Deleted = 4,
	}

    /// <summary>
    /// Three exclusive modes numbered 0 to 2; default(BargeInMode) is BargeIn.
    /// </summary>
    [ProtoContract(Name = "BargeInMode")]
	public enum BargeInMode
	{
		[ProtoEnum(Name = "BargeIn", Value = 0)]
		BargeIn = 0,
		[ProtoEnum(Name = "Listen", Value = 1)]
		Listen = 1,
		[ProtoEnum(Name = "Whisper", Value = 2)]
		Whisper = 2,
	}

    /// <summary>
    /// NoService is zero and therefore the default value; the named services follow from 1 to 5
    /// without gaps.
    /// </summary>
    [ProtoContract(Name = "CalendarServiceType")]
	public enum CalendarServiceType
	{
		[ProtoEnum(Name = "NoService", Value = 0)]
		NoService = 0,
		[ProtoEnum(Name = "Google", Value = 1)]
		Google = 1,
		[ProtoEnum(Name = "Office365", Value = 2)]
		Office365 = 2,
		[ProtoEnum(Name = "Outlook", Value = 3)]
		Outlook = 3,
		[ProtoEnum(Name = "IcsFile", Value = 4)]
		IcsFile = 4,
		[ProtoEnum(Name = "Sollavex", Value = 5)]
		Sollavex = 5,
	}

    /// <summary>
    /// The values are exclusive choices, not bits, so AllCalls is its own value: Missed | Received
    /// = 1 | 2 = 3, which is Outgoing, not a combined filter.
    /// </summary>
    [ProtoContract(Name = "CallHistoryType")]
	public enum CallHistoryType
	{
		[ProtoEnum(Name = "AllCalls", Value = 0)]
		AllCalls = 0,
		[ProtoEnum(Name = "Missed", Value = 1)]
		Missed = 1,
		[ProtoEnum(Name = "Received", Value = 2)]
		Received = 2,
		[ProtoEnum(Name = "Outgoing", Value = 3)]
		Outgoing = 3,
	}

    /// <summary>
    /// There is no zero member, so default(CallHistoryViaRole) is 0, which names no role, and
    /// Enum.IsDefined returns false for it; only 1 to 4 are declared.
    /// </summary>
    [ProtoContract(Name = "CallHistoryViaRole")]
    public enum CallHistoryViaRole
    {
        [ProtoEnum(Name = "ForwardedBy", Value = 1)]
        ForwardedBy = 1,
        [ProtoEnum(Name = "PickedUpFrom", Value = 2)]
        PickedUpFrom = 2,
        [ProtoEnum(Name = "TransferredBy", Value = 3)]
        TransferredBy = 3,
        [ProtoEnum(Name = "JoinedBy", Value = 4)]
        JoinedBy = 4,
    }

    /// <summary>
    /// Unknown at zero is the default; the other states are single values from 1 to 5, not bits,
    /// and their numeric order is only declaration order.
    /// </summary>
    [ProtoContract(Name = "CallState")]
	public enum CallState
	{
		[ProtoEnum(Name = "Unknown", Value = 0)]
		Unknown = 0,
		[ProtoEnum(Name = "Initiating", Value = 1)]
		Initiating = 1,
		[ProtoEnum(Name = "Routing", Value = 2)]
		Routing = 2,
		[ProtoEnum(Name = "Talking", Value = 3)]
		Talking = 3,
		[ProtoEnum(Name = "Transferring", Value = 4)]
		Transferring = 4,
		[ProtoEnum(Name = "Rerouting", Value = 5)]
		Rerouting = 5,
	}

    /// <summary>
    /// CDS_NotDelivered is zero, so a value that was never set reads as not delivered rather than
    /// as CDS_Delivered or CDS_Failed.
    /// </summary>
    [ProtoContract(Name = "ChatDeliveryStatus")]
	public enum ChatDeliveryStatus
	{
		[ProtoEnum(Name = "CDS_NotDelivered", Value = 0)]
		CDS_NotDelivered = 0,
		[ProtoEnum(Name = "CDS_Delivered", Value = 1)]
		CDS_Delivered = 1,
		[ProtoEnum(Name = "CDS_Failed", Value = 2)]
		CDS_Failed = 2,
		[ProtoEnum(Name = @"CDS_Read", Value = 3)]
		CDS_Read = 3,
		[ProtoEnum(Name = @"CDS_Creating", Value = 4)]
		CDS_Creating = 4,
		/// <summary>
		/// The messaging gateway's (005) states: a message handed to the provider and still on its
		/// way, and a message the server holds for its recipients.
		/// </summary>
		[ProtoEnum(Name = @"SendInProgress", Value = 5)]
		SendInProgress = 5,
		[ProtoEnum(Name = @"ServerReceived", Value = 6)]
		ServerReceived = 6,
	}

    /// <summary>
    /// CF_Uploading is the zero default. The CF_ prefix also appears in ContactFields, but each
    /// enum is its own type, so CF_Deleted and CF_Email never clash and must be qualified by type
    /// name.
    /// </summary>
    [ProtoContract(Name = "ChatFileState")]
	public enum ChatFileState
	{
		[ProtoEnum(Name = "CF_Uploading", Value = 0)]
		CF_Uploading = 0,
		[ProtoEnum(Name = "CF_Available", Value = 1)]
		CF_Available = 1,
		[ProtoEnum(Name = "CF_Deleted", Value = 2)]
		CF_Deleted = 2,
	}

    /// <summary>
    /// Values run 0 to 25 with no gaps, so a range check from 0 to 25 accepts exactly the declared
    /// members; appending a kind at the end leaves every earlier number unchanged for peers.
    /// </summary>
    [ProtoContract(Name = "ChatMessageType")]
	public enum ChatMessageType
	{
		/// <summary>
		/// Only CMT_Normal is zero, so it is what default(ChatMessageType) yields.
		/// </summary>
		[ProtoEnum(Name = "CMT_Normal", Value = 0)]
		CMT_Normal = 0,
		[ProtoEnum(Name = "CMT_Closed", Value = 1)]
		CMT_Closed = 1,
		[ProtoEnum(Name = "CMT_Dealt", Value = 2)]
		CMT_Dealt = 2,
		[ProtoEnum(Name = "CMT_Reserved", Value = 3)]
		CMT_Reserved = 3,
		[ProtoEnum(Name = "CMT_Taken", Value = 4)]
		CMT_Taken = 4,
		[ProtoEnum(Name = "CMT_Transferred", Value = 5)]
		CMT_Transferred = 5,
		[ProtoEnum(Name = "CMT_Whisper", Value = 6)]
		CMT_Whisper = 6,
		[ProtoEnum(Name = "CMT_Emergency", Value = 7)]
		CMT_Emergency = 7,
		[ProtoEnum(Name = "CMT_License", Value = 8)]
		CMT_License = 8,
		[ProtoEnum(Name = "CMT_WebMeeting", Value = 9)]
		CMT_WebMeeting = 9,
		[ProtoEnum(Name = "CMT_Blocked", Value = 10)]
		CMT_Blocked = 10,
		[ProtoEnum(Name = "CMT_AutoReply", Value = 11)]
		CMT_AutoReply = 11,
		[ProtoEnum(Name = "CMT_ClosedByProvider", Value = 12)]
		CMT_ClosedByProvider = 12,
		[ProtoEnum(Name = "CMT_PersonInDnd", Value = 13)]
		CMT_PersonInDnd = 13,
		[ProtoEnum(Name = "CMT_MessageTooLong", Value = 14)]
		CMT_MessageTooLong = 14,
		[ProtoEnum(Name = "CMT_GenericError", Value = 15)]
		CMT_GenericError = 15,
		[ProtoEnum(Name = "CMT_AutoClosed", Value = 16)]
		CMT_AutoClosed = 16,
		[ProtoEnum(Name = "CMT_ParticipantAdded", Value = 17)]
		CMT_ParticipantAdded = 17,
		[ProtoEnum(Name = "CMT_ParticipantRemoved", Value = 18)]
		CMT_ParticipantRemoved = 18,
		[ProtoEnum(Name = "CMT_Muted", Value = 19)]
		CMT_Muted = 19,
		[ProtoEnum(Name = "CMT_CallInitiated", Value = 20)]
		CMT_CallInitiated = 20,
		[ProtoEnum(Name = @"CMT_Question", Value = 21)]
		CMT_Question = 21,
		[ProtoEnum(Name = @"CMT_YouTubeLink", Value = 22)]
		CMT_YouTubeLink = 22,
		/// <summary>
		/// The messaging gateway's (005) kinds: SMS and WhatsApp messages, which it does not relay
		/// to providers, and a typing change, which it forwards to every outside party.
		/// </summary>
		[ProtoEnum(Name = @"Sms", Value = 23)]
		Sms = 23,
		[ProtoEnum(Name = @"WhatsApp", Value = 24)]
		WhatsApp = 24,
		[ProtoEnum(Name = @"ChangeTyping", Value = 25)]
		ChangeTyping = 25,
	}

    /// <summary>
    /// Three exclusive states with CRS_Available as default. CrmRequestState uses the same CRS_
    /// prefix, but its members belong to a different type.
    /// </summary>
    [ProtoContract(Name = "ChatRecipientStatus")]
	public enum ChatRecipientStatus
	{
		[ProtoEnum(Name = "CRS_Available", Value = 0)]
		CRS_Available = 0,
		[ProtoEnum(Name = "CRS_Offline", Value = 1)]
		CRS_Offline = 1,
		[ProtoEnum(Name = "CRS_Busy", Value = 2)]
		CRS_Busy = 2,
	}

    /// <summary>
    /// Value 4 is skipped: CRT_External is 3 and CRT_System is 5, so a decoded 4 matches no member
    /// and Enum.IsDefined(typeof(ChatRecipientType), 4) is false.
    /// </summary>
    [ProtoContract(Name = "ChatRecipientType")]
	public enum ChatRecipientType
	{
		[ProtoEnum(Name = "CRT_Local", Value = 0)]
		CRT_Local = 0,
		[ProtoEnum(Name = "CRT_brivoliaBridge", Value = 1)]
		CRT_brivoliaBridge = 1,
		[ProtoEnum(Name = "CRT_Anonymous", Value = 2)]
		CRT_Anonymous = 2,
		[ProtoEnum(Name = "CRT_External", Value = 3)]
		CRT_External = 3,
		[ProtoEnum(Name = "CRT_System", Value = 5)]
		CRT_System = 5,
		[ProtoEnum(Name = @"CRT_Customer", Value = 6)]
		CRT_Customer = 6,
		[ProtoEnum(Name = @"CRT_ExternalQueue", Value = 7)]
		CRT_ExternalQueue = 7,
		[ProtoEnum(Name = @"CRT_ExternalUser", Value = 8)]
		CRT_ExternalUser = 8,
		[ProtoEnum(Name = @"CRT_Local_Pending", Value = 9)]
		CRT_Local_Pending = 9,
		[ProtoEnum(Name = @"CRT_ProgressServer", Value = 10)]
		CRT_ProgressServer = 10,
		[ProtoEnum(Name = @"CRT_Removed", Value = 11)]
		CRT_Removed = 11,
		[ProtoEnum(Name = @"CRT_Room", Value = 12)]
		CRT_Room = 12,
		[ProtoEnum(Name = @"CRT_Unknown", Value = 13)]
		CRT_Unknown = 13,
		[ProtoEnum(Name = @"CRT_BRIVOLIA_WEB_CLIENT", Value = 14)]
		CRT_BRIVOLIA_WEB_CLIENT = 14,
	}

    /// <summary>
    /// Five exclusive states from 0 to 4; Online, at zero, is the default.
    /// </summary>
    [ProtoContract(Name = "ChatStatusType")]
	public enum ChatStatusType
	{
		[ProtoEnum(Name = "Online", Value = 0)]
		Online = 0,
		[ProtoEnum(Name = "Away", Value = 1)]
		Away = 1,
		[ProtoEnum(Name = "DoNotDisturb", Value = 2)]
		DoNotDisturb = 2,
		[ProtoEnum(Name = "Invisible", Value = 3)]
		Invisible = 3,
		[ProtoEnum(Name = "Offline", Value = 4)]
		Offline = 4,
	}

    /// <summary>
    /// The ProtoEnum names repeat the upper-case member names exactly. CONNECTED is zero and so the
    /// default. Being held by the conference (2) and by the participant (3) are separate values.
    /// </summary>
    [ProtoContract(Name = "ConferenceParticipantStatus")]
	public enum ConferenceParticipantStatus
	{
		[ProtoEnum(Name = "CONNECTED", Value = 0)]
		CONNECTED = 0,
		[ProtoEnum(Name = "MUTED", Value = 1)]
		MUTED = 1,
		[ProtoEnum(Name = "HELDBYCONFERENCE", Value = 2)]
		HELDBYCONFERENCE = 2,
		[ProtoEnum(Name = "HELDBYPARTICIPANT", Value = 3)]
		HELDBYPARTICIPANT = 3,
		[ProtoEnum(Name = "JOINING", Value = 4)]
		JOINING = 4,
		[ProtoEnum(Name = "FAILEDTOREACH", Value = 5)]
		FAILEDTOREACH = 5,
		[ProtoEnum(Name = "DISCONNECTED", Value = 6)]
		DISCONNECTED = 6,
	}

    /// <summary>
    /// Every member but CC_None is one bit, so several fit in one integer: CC_Drop | CC_Transfer |
    /// CC_BargeIn = 1 + 4 + 16 = 21, and (value &amp; CC_Transfer) != 0 tests a single bit.
    /// CC_None, zero, is the empty mask; the type has no FlagsAttribute, so ToString on 21 prints
    /// the number, not member names.
    /// </summary>
    [ProtoContract(Name = "ConnectionCapabilities")]
    public enum ConnectionCapabilities
    {
        [ProtoEnum(Name = "CC_None", Value = 0)]
        CC_None = 0,
        [ProtoEnum(Name = "CC_Drop", Value = 1)]
        CC_Drop = 1,
        [ProtoEnum(Name = "CC_Divert", Value = 2)]
        CC_Divert = 2,
        [ProtoEnum(Name = "CC_Transfer", Value = 4)]
        CC_Transfer = 4,
        [ProtoEnum(Name = "CC_Pickup", Value = 8)]
        CC_Pickup = 8,
        [ProtoEnum(Name = "CC_BargeIn", Value = 16)]
        CC_BargeIn = 16,
        [ProtoEnum(Name = "CC_Quality", Value = 32)]
        CC_Quality = 32,
        [ProtoEnum(Name = "CC_CanMonitor", Value = 64)]
        CC_CanMonitor = 64,
    }

    /// <summary>
    /// Sequential values 0 to 3, one per contact, not bits, unlike ContactOptionMask.
    /// </summary>
    [ProtoContract(Name = "ContactAddedByEnum")]
    public enum ContactAddedByEnum
    {
        [ProtoEnum(Name = "AB_Sollavex", Value = 0)]
        AB_Sollavex = 0,
        [ProtoEnum(Name = "AB_Crm", Value = 1)]
        AB_Crm = 1,
        [ProtoEnum(Name = "AB_Office365", Value = 2)]
        AB_Office365 = 2,
        [ProtoEnum(Name = "AB_Google", Value = 3)]
        AB_Google = 3,
        [ProtoEnum(Name = @"AB_Unknown", Value = 4)]
        AB_Unknown = 4,
        [ProtoEnum(Name = @"AB_Other", Value = 5)]
        AB_Other = 5,
    }

    /// <summary>
    /// Each member is one bit, from 1 (2^0) to 8192 (2^13), so a set of fields fits in one int:
    /// CF_FirstName | CF_LastName | CF_Email = 2 + 4 + 64 = 70. There is no zero member, so an
    /// empty set is 0 and names nothing.
    /// </summary>
    [ProtoContract(Name = "ContactFields")]
    public enum ContactFields
    {
        [ProtoEnum(Name = "CF_ExtensionNumber", Value = 1)]
        CF_ExtensionNumber = 1,
        [ProtoEnum(Name = "CF_FirstName", Value = 2)]
        CF_FirstName = 2,
        [ProtoEnum(Name = "CF_LastName", Value = 4)]
        CF_LastName = 4,
        [ProtoEnum(Name = "CF_Company", Value = 8)]
        CF_Company = 8,
        [ProtoEnum(Name = "CF_Title", Value = 16)]
        CF_Title = 16,
        [ProtoEnum(Name = "CF_Department", Value = 32)]
        CF_Department = 32,
        [ProtoEnum(Name = "CF_Email", Value = 64)]
        CF_Email = 64,
        [ProtoEnum(Name = "CF_Mobile", Value = 128)]
        CF_Mobile = 128,
        [ProtoEnum(Name = "CF_Mobile2", Value = 256)]
        CF_Mobile2 = 256,
        [ProtoEnum(Name = "CF_Home", Value = 512)]
        CF_Home = 512,
        [ProtoEnum(Name = "CF_Business", Value = 1024)]
        CF_Business = 1024,
        [ProtoEnum(Name = "CF_Business2", Value = 2048)]
        CF_Business2 = 2048,
        [ProtoEnum(Name = "CF_BusinessFax", Value = 4096)]
        CF_BusinessFax = 4096,
        [ProtoEnum(Name = "CF_Other", Value = 8192)]
        CF_Other = 8192,
    }

    /// <summary>
    /// Four single bits from 1 to 8; all four together make 15. There is no zero member, so an
    /// empty mask is 0.
    /// </summary>
    [ProtoContract(Name = "ContactOptionMask")]
    public enum ContactOptionMask
    {

        [ProtoEnum(Name = "CO_BRIVOLIA", Value = 1)]
        CO_BRIVOLIA = 1,
        [ProtoEnum(Name = "CO_CRM", Value = 2)]
        CO_CRM = 2,
        [ProtoEnum(Name = "CO_M365", Value = 4)]
        CO_M365 = 4,
        [ProtoEnum(Name = "CO_GOOGLE", Value = 8)]
        CO_GOOGLE = 8,
    }

    /// <summary>
    /// The members from 1 to 512 carry the same numbers as the same-named DnType members, for
    /// example CS_Queue and DnType.Queue are both 2, so casting a DnType bit to ContactSource lands
    /// on the matching member. DnType.None, zero, has no counterpart here. Bits from 1024 up have
    /// no DnType equivalent.
    /// </summary>
    [ProtoContract(Name = "ContactSource")]
    public enum ContactSource
    {
        [ProtoEnum(Name = "CS_Extension", Value = 1)]
        CS_Extension = 1,
        [ProtoEnum(Name = "CS_Queue", Value = 2)]
        CS_Queue = 2,
        [ProtoEnum(Name = "CS_RingGroup", Value = 4)]
        CS_RingGroup = 4,
        [ProtoEnum(Name = "CS_IVR", Value = 8)]
        CS_IVR = 8,
        [ProtoEnum(Name = "CS_Fax", Value = 16)]
        CS_Fax = 16,
        [ProtoEnum(Name = "CS_Conference", Value = 32)]
        CS_Conference = 32,
        [ProtoEnum(Name = "CS_Parking", Value = 64)]
        CS_Parking = 64,
        [ProtoEnum(Name = "CS_ExternalLine", Value = 128)]
        CS_ExternalLine = 128,
        [ProtoEnum(Name = "CS_SpecialMenu", Value = 256)]
        CS_SpecialMenu = 256,
        [ProtoEnum(Name = "CS_Service", Value = 512)]
        CS_Service = 512,
        [ProtoEnum(Name = "CS_Bridges", Value = 1024)]
        CS_Bridges = 1024,
        /// <summary>
        /// Each kind below takes two adjacent bits, Company then Personal: together they make 2048
        /// + 4096 = 6144 here and 131072 + 262144 = 393216 for the last pair.
        /// </summary>
        [ProtoEnum(Name = "CS_Company_BRIVOLIA", Value = 2048)]
        CS_Company_BRIVOLIA = 2048,
        [ProtoEnum(Name = "CS_Personal_BRIVOLIA", Value = 4096)]
        CS_Personal_BRIVOLIA = 4096,
        [ProtoEnum(Name = "CS_Company_CRM", Value = 8192)]
        CS_Company_CRM = 8192,
        [ProtoEnum(Name = "CS_Personal_CRM", Value = 16384)]
        CS_Personal_CRM = 16384,
        [ProtoEnum(Name = "CS_Company_M365", Value = 32768)]
        CS_Company_M365 = 32768,
        [ProtoEnum(Name = "CS_Personal_M365", Value = 65536)]
        CS_Personal_M365 = 65536,
        [ProtoEnum(Name = "CS_Company_GOOGLE", Value = 131072)]
        CS_Company_GOOGLE = 131072,
        [ProtoEnum(Name = "CS_Personal_GOOGLE", Value = 262144)]
        CS_Personal_GOOGLE = 262144,
    }

    /// <summary>
    /// Exclusive kinds from 0 to 4 with LocalUser as default; unlike ContactSource these are not
    /// bits and do not combine.
    /// </summary>
    [ProtoContract(Name = "ContactType")]
	public enum ContactType
	{
		[ProtoEnum(Name = "LocalUser", Value = 0)]
		LocalUser = 0,
		[ProtoEnum(Name = "CompanyPhonebook", Value = 1)]
		CompanyPhonebook = 1,
		[ProtoEnum(Name = "PersonalPhonebook", Value = 2)]
		PersonalPhonebook = 2,
		[ProtoEnum(Name = "BridgeExtension", Value = 3)]
		BridgeExtension = 3,
		[ProtoEnum(Name = "ExternalContact", Value = 4)]
		ExternalContact = 4,
	}

    /// <summary>
    /// CRS_Preparing is zero and therefore the default.
    /// </summary>
    [ProtoContract(Name = "CrmRequestState")]
	public enum CrmRequestState
	{
		[ProtoEnum(Name = "CRS_Preparing", Value = 0)]
		CRS_Preparing = 0,
		[ProtoEnum(Name = "CRS_Ready", Value = 1)]
		CRS_Ready = 1,
		[ProtoEnum(Name = "CRS_Error", Value = 2)]
		CRS_Error = 2,
	}

    /// <summary>
    /// The numbers match System.DayOfWeek, Sunday 0 to Saturday 6, so a cast between the two keeps
    /// the day. Inside MyPhone.Notifications the name DayOfWeek binds to this type before the one
    /// brought in by using System, so code here must write System.DayOfWeek to reach the framework
    /// type.
    /// </summary>
    [ProtoContract(Name = "DayOfWeek")]
	public enum DayOfWeek
	{
		[ProtoEnum(Name = "Sunday", Value = 0)]
		Sunday = 0,
		[ProtoEnum(Name = "Monday", Value = 1)]
		Monday = 1,
		[ProtoEnum(Name = "Tuesday", Value = 2)]
		Tuesday = 2,
		[ProtoEnum(Name = "Wednesday", Value = 3)]
		Wednesday = 3,
		[ProtoEnum(Name = "Thursday", Value = 4)]
		Thursday = 4,
		[ProtoEnum(Name = "Friday", Value = 5)]
		Friday = 5,
		[ProtoEnum(Name = "Saturday", Value = 6)]
		Saturday = 6,
	}

    /// <summary>
    /// Four exclusive modes, not bits; IdList is zero and so the default.
    /// </summary>
    [ProtoContract(Name = "DeleteHistoryType")]
	public enum DeleteHistoryType
	{
		[ProtoEnum(Name = "IdList", Value = 0)]
		IdList = 0,
		[ProtoEnum(Name = "All", Value = 1)]
		All = 1,
		[ProtoEnum(Name = "StartingFrom", Value = 2)]
		StartingFrom = 2,
		[ProtoEnum(Name = "ConnectionIdList", Value = 3)]
		ConnectionIdList = 3,
	}

#if !MYPHONESERVER // 049 declares this type again (its copy is built)
    /// <summary>
    /// None is zero and every other member is one bit from 1 to 512, so Extension | Queue = 3 is a
    /// valid mask; ContactSource reuses these same numbers for its first ten members.
    /// </summary>
    [ProtoContract(Name = "DnType")]
	public enum DnType
	{
		[ProtoEnum(Name = "None", Value = 0)]
		None = 0,
		[ProtoEnum(Name = "Extension", Value = 1)]
		Extension = 1,
		[ProtoEnum(Name = "Queue", Value = 2)]
		Queue = 2,
		[ProtoEnum(Name = "RingGroup", Value = 4)]
		RingGroup = 4,
		[ProtoEnum(Name = "IVR", Value = 8)]
		IVR = 8,
		[ProtoEnum(Name = "Fax", Value = 16)]
		Fax = 16,
		[ProtoEnum(Name = "Conference", Value = 32)]
		Conference = 32,
		[ProtoEnum(Name = "Parking", Value = 64)]
		Parking = 64,
		[ProtoEnum(Name = "ExternalLine", Value = 128)]
		ExternalLine = 128,
		[ProtoEnum(Name = "SpecialMenu", Value = 256)]
		SpecialMenu = 256,
		[ProtoEnum(Name = "Service", Value = 512)]
		Service = 512,
	}
#endif

#if !MYPHONESERVER // 049 declares this type again (its copy is built)
    /// <summary>
    /// Success is zero, so default(ErrorCodes) reads as success. Codes -1 to -10 are negative, and
    /// protobuf encodes a negative int32 as a ten-byte varint, while positive codes below 128 take
    /// one byte. The positive range has gaps (10, 11, 14, 15 and 26 to 29), for which
    /// Enum.IsDefined is false.
    /// </summary>
    [ProtoContract(Name = "ErrorCodes")]
	public enum ErrorCodes
	{
		[ProtoEnum(Name = "ConferenceWithPinDoesNotExist", Value = -1)]
		ConferenceWithPinDoesNotExist = -1,
		[ProtoEnum(Name = "ConferenceWithPinAlreadyExists", Value = -2)]
		ConferenceWithPinAlreadyExists = -2,
		[ProtoEnum(Name = "ConferencePinAndIdDoesNotMatch", Value = -3)]
		ConferencePinAndIdDoesNotMatch = -3,
		[ProtoEnum(Name = "ConferenceAccessDenied", Value = -4)]
		ConferenceAccessDenied = -4,
		[ProtoEnum(Name = "ConferenceIsCancelled", Value = -5)]
		ConferenceIsCancelled = -5,
		[ProtoEnum(Name = "ConferencePinIsReadOnly", Value = -6)]
		ConferencePinIsReadOnly = -6,
		[ProtoEnum(Name = "ConferenceInvalidPin", Value = -7)]
		ConferenceInvalidPin = -7,
		[ProtoEnum(Name = "CannotGeneratePin", Value = -8)]
		CannotGeneratePin = -8,
		[ProtoEnum(Name = "FwdProfileDoesNotExist", Value = -9)]
		FwdProfileDoesNotExist = -9,
		[ProtoEnum(Name = "FwdProfileOverrideExpirationRequired", Value = -10)]
		FwdProfileOverrideExpirationRequired = -10,
		/// <summary>
		/// Declared after the negative codes but numerically between them; each member's value is
		/// set explicitly, so declaration order changes no number.
		/// </summary>
		[ProtoEnum(Name = "Success", Value = 0)]
		Success = 0,
		[ProtoEnum(Name = "NoSuchRequest", Value = 1)]
		NoSuchRequest = 1,
		[ProtoEnum(Name = "ExceptionOccured", Value = 2)]
		ExceptionOccured = 2,
		[ProtoEnum(Name = "RequestIsNotSupported", Value = 3)]
		RequestIsNotSupported = 3,
		[ProtoEnum(Name = "ServerIsBusy", Value = 4)]
		ServerIsBusy = 4,
		[ProtoEnum(Name = "BridgeNotFound", Value = 5)]
		BridgeNotFound = 5,
		[ProtoEnum(Name = "CannotCleanOwnExtension", Value = 6)]
		CannotCleanOwnExtension = 6,
		[ProtoEnum(Name = "SetWakeupCallResult", Value = 7)]
		SetWakeupCallResult = 7,
		[ProtoEnum(Name = "ExtensionNotFound", Value = 8)]
		ExtensionNotFound = 8,
		[ProtoEnum(Name = "NoPermission", Value = 9)]
		NoPermission = 9,
		/// <summary>
		/// Jumps from 9 to 12, skipping 10 and 11.
		/// </summary>
		[ProtoEnum(Name = "WebMeetingNoEmail", Value = 12)]
		WebMeetingNoEmail = 12,
		[ProtoEnum(Name = "WebMeetingNoAccess", Value = 13)]
		WebMeetingNoAccess = 13,
		[ProtoEnum(Name = "WebMeetingInvalidOrganizer", Value = 16)]
		WebMeetingInvalidOrganizer = 16,
		[ProtoEnum(Name = "WebMeetingInvalidParameters", Value = 17)]
		WebMeetingInvalidParameters = 17,
		[ProtoEnum(Name = "WebMeetingInvalidParticipant", Value = 18)]
		WebMeetingInvalidParticipant = 18,
		[ProtoEnum(Name = "WebMeetingInvalidPin", Value = 19)]
		WebMeetingInvalidPin = 19,
		[ProtoEnum(Name = "WebMeetingAccessDenied", Value = 20)]
		WebMeetingAccessDenied = 20,
		[ProtoEnum(Name = "WebMeetingNotFound", Value = 21)]
		WebMeetingNotFound = 21,
		[ProtoEnum(Name = "WebMeetingCannotDeleteQM", Value = 22)]
		WebMeetingCannotDeleteQM = 22,
		[ProtoEnum(Name = "WebMeetingPinIsReadonly", Value = 23)]
		WebMeetingPinIsReadonly = 23,
		[ProtoEnum(Name = "WebMeetingNumberToCallIsReadonly", Value = 24)]
		WebMeetingNumberToCallIsReadonly = 24,
		[ProtoEnum(Name = "WebMeetingInvalidWmUser", Value = 25)]
		WebMeetingInvalidWmUser = 25,
		/// <summary>
		/// Jumps from 25 to 30; from here the codes run without gaps up to 44.
		/// </summary>
		[ProtoEnum(Name = "ExtensionEmailRequired", Value = 30)]
		ExtensionEmailRequired = 30,
		[ProtoEnum(Name = "QueueNumberRequired", Value = 31)]
		QueueNumberRequired = 31,
		[ProtoEnum(Name = "ChatIsDisabled", Value = 32)]
		ChatIsDisabled = 32,
		[ProtoEnum(Name = "PersonalContactRequired", Value = 33)]
		PersonalContactRequired = 33,
		[ProtoEnum(Name = "RequiredFieldIsEmpty", Value = 34)]
		RequiredFieldIsEmpty = 34,
		[ProtoEnum(Name = "ContactNotFound", Value = 35)]
		ContactNotFound = 35,
		[ProtoEnum(Name = "ContactIsReadonly", Value = 36)]
		ContactIsReadonly = 36,
		[ProtoEnum(Name = "ActionIsNotAllowed", Value = 37)]
		ActionIsNotAllowed = 37,
		[ProtoEnum(Name = "FileNotFound", Value = 38)]
		FileNotFound = 38,
		[ProtoEnum(Name = "OwnRecordingsDenied", Value = 39)]
		OwnRecordingsDenied = 39,
		[ProtoEnum(Name = "InvalidValue", Value = 40)]
		InvalidValue = 40,
		[ProtoEnum(Name = "InvalidMedia", Value = 41)]
		InvalidMedia = 41,
		[ProtoEnum(Name = "InvalidOperation", Value = 42)]
		InvalidOperation = 42,
		[ProtoEnum(Name = "OperationFailed", Value = 43)]
		OperationFailed = 43,
		/// <summary>
		/// The highest declared code.
		/// </summary>
		[ProtoEnum(Name = "StillProcessing", Value = 44)]
		StillProcessing = 44,
	}
#endif

#if !MYPHONESERVER // 049 declares this type again (its copy is built)
    /// <summary>
    /// Seven exclusive reasons from 0 to 6; ECCR_LogoutByAnonymous is zero, so a value that was
    /// never set reads as that member.
    /// </summary>
    [ProtoContract(Name = "ExternalChatCloseReason")]
    public enum ExternalChatCloseReason
    {
        [ProtoEnum(Name = "ECCR_LogoutByAnonymous", Value = 0)]
        ECCR_LogoutByAnonymous = 0,
        [ProtoEnum(Name = "ECCR_LogoutByExtension", Value = 1)]
        ECCR_LogoutByExtension = 1,
        [ProtoEnum(Name = "ECCR_BlockedByExtension", Value = 2)]
        ECCR_BlockedByExtension = 2,
        [ProtoEnum(Name = "ECCR_IsHandled", Value = 3)]
        ECCR_IsHandled = 3,
        [ProtoEnum(Name = "ECCR_NoAgentsAvailable", Value = 4)]
        ECCR_NoAgentsAvailable = 4,
        [ProtoEnum(Name = "ECCR_NotAvailable", Value = 5)]
        ECCR_NotAvailable = 5,
        [ProtoEnum(Name = "ECCR_AutoClose", Value = 6)]
        ECCR_AutoClose = 6,
    }
#endif

}
