/*
 * Lists the result codes that requests return, each tied by ProtoEnum to a fixed wire number so
 * both sides agree on the integer, not the name. Negative numbers cover conference PIN and
 * forwarding-profile failures. Zero is success. Positive numbers cover general, web meeting,
 * contact, file and media outcomes.
 */
using System.ComponentModel.DataAnnotations;

namespace MyPhone.Notifications
{
    [ProtoBuf.ProtoContract(Name = @"ErrorCodes")]
    public enum ErrorCodes
    {

        /// <summary>
        /// The negative block runs from -1 to -10 with no gaps. Protobuf sends negative int32 enum
        /// values as ten-byte varints, while small positive values take one byte.
        /// </summary>
        [ProtoBuf.ProtoEnum(Name = @"ConferenceWithPinDoesNotExist", Value = -1)]
        ConferenceWithPinDoesNotExist = -1,
        [ProtoBuf.ProtoEnum(Name = @"ConferenceWithPinAlreadyExists", Value = -2)]
        ConferenceWithPinAlreadyExists = -2,
        [ProtoBuf.ProtoEnum(Name = @"ConferencePinAndIdDoesNotMatch", Value = -3)]
        ConferencePinAndIdDoesNotMatch = -3,
        [ProtoBuf.ProtoEnum(Name = @"ConferenceAccessDenied", Value = -4)]
        ConferenceAccessDenied = -4,
        [ProtoBuf.ProtoEnum(Name = @"ConferenceIsCancelled", Value = -5)]
        ConferenceIsCancelled = -5,
        [ProtoBuf.ProtoEnum(Name = @"ConferencePinIsReadOnly", Value = -6)]
        ConferencePinIsReadOnly = -6,
        [ProtoBuf.ProtoEnum(Name = @"ConferenceInvalidPin", Value = -7)]
        ConferenceInvalidPin = -7,
        [ProtoBuf.ProtoEnum(Name = @"CannotGeneratePin", Value = -8)]
        CannotGeneratePin = -8,
        /// <summary>
        /// -9 and -10 concern forwarding profiles rather than conferences, although they share the
        /// same negative range.
        /// </summary>
        [ProtoBuf.ProtoEnum(Name = @"FwdProfileDoesNotExist", Value = -9)]
        FwdProfileDoesNotExist = -9,
        [ProtoBuf.ProtoEnum(Name = @"FwdProfileOverrideExpirationRequired", Value = -10)]
        FwdProfileOverrideExpirationRequired = -10,
        /// <summary>
        /// Success is 0, so an ErrorCodes field left at its default reads as Success, not as an
        /// error.
        /// </summary>
        [ProtoBuf.ProtoEnum(Name = @"Success", Value = 0)]
        Success = 0,
        [ProtoBuf.ProtoEnum(Name = @"NoSuchRequest", Value = 1)]
        NoSuchRequest = 1,
        [ProtoBuf.ProtoEnum(Name = @"ExceptionOccured", Value = 2)]
        ExceptionOccured = 2,
        [ProtoBuf.ProtoEnum(Name = @"RequestIsNotSupported", Value = 3)]
        RequestIsNotSupported = 3,
        [ProtoBuf.ProtoEnum(Name = @"ServerIsBusy", Value = 4)]
        ServerIsBusy = 4,
        [ProtoBuf.ProtoEnum(Name = @"BridgeNotFound", Value = 5)]
        BridgeNotFound = 5,
        [ProtoBuf.ProtoEnum(Name = @"CannotCleanOwnExtension", Value = 6)]
        CannotCleanOwnExtension = 6,
        [ProtoBuf.ProtoEnum(Name = @"SetWakeupCallResult", Value = 7)]
        SetWakeupCallResult = 7,
        [ProtoBuf.ProtoEnum(Name = @"ExtensionNotFound", Value = 8)]
        ExtensionNotFound = 8,
        /// <summary>
        /// 10 and 11 are skipped after NoPermission and have no member, so a received 10 or 11
        /// matches no named value.
        /// </summary>
        [ProtoBuf.ProtoEnum(Name = @"NoPermission", Value = 9)]
        NoPermission = 9,
        /// <summary>
        /// The web meeting codes use 12 and 13, then 16 through 25. 14 and 15 have no member.
        /// </summary>
        [ProtoBuf.ProtoEnum(Name = @"WebMeetingNoEmail", Value = 12)]
        WebMeetingNoEmail = 12,
        [ProtoBuf.ProtoEnum(Name = @"WebMeetingNoAccess", Value = 13)]
        WebMeetingNoAccess = 13,
        [ProtoBuf.ProtoEnum(Name = @"WebMeetingInvalidOrganizer", Value = 16)]
        WebMeetingInvalidOrganizer = 16,
        [ProtoBuf.ProtoEnum(Name = @"WebMeetingInvalidParameters", Value = 17)]
        WebMeetingInvalidParameters = 17,
        [ProtoBuf.ProtoEnum(Name = @"WebMeetingInvalidParticipant", Value = 18)]
        WebMeetingInvalidParticipant = 18,
        [ProtoBuf.ProtoEnum(Name = @"WebMeetingInvalidPin", Value = 19)]
        WebMeetingInvalidPin = 19,
        [ProtoBuf.ProtoEnum(Name = @"WebMeetingAccessDenied", Value = 20)]
        WebMeetingAccessDenied = 20,
        [ProtoBuf.ProtoEnum(Name = @"WebMeetingNotFound", Value = 21)]
        WebMeetingNotFound = 21,
        [ProtoBuf.ProtoEnum(Name = @"WebMeetingCannotDeleteQM", Value = 22)]
        WebMeetingCannotDeleteQM = 22,
        [ProtoBuf.ProtoEnum(Name = @"WebMeetingPinIsReadonly", Value = 23)]
        WebMeetingPinIsReadonly = 23,
        [ProtoBuf.ProtoEnum(Name = @"WebMeetingNumberToCallIsReadonly", Value = 24)]
        WebMeetingNumberToCallIsReadonly = 24,
        [ProtoBuf.ProtoEnum(Name = @"WebMeetingInvalidWmUser", Value = 25)]
        WebMeetingInvalidWmUser = 25,
        /// <summary>
        /// The numbering jumps from 25 to 30 here, leaving 26 to 29 unassigned in this enum.
        /// </summary>
        [ProtoBuf.ProtoEnum(Name = @"ExtensionEmailRequired", Value = 30)]
        ExtensionEmailRequired = 30,
        [ProtoBuf.ProtoEnum(Name = @"QueueNumberRequired", Value = 31)]
        QueueNumberRequired = 31,
        [ProtoBuf.ProtoEnum(Name = @"ChatIsDisabled", Value = 32)]
        ChatIsDisabled = 32,
        [ProtoBuf.ProtoEnum(Name = @"PersonalContactRequired", Value = 33)]
        PersonalContactRequired = 33,
        [ProtoBuf.ProtoEnum(Name = @"RequiredFieldIsEmpty", Value = 34)]
        RequiredFieldIsEmpty = 34,
        [ProtoBuf.ProtoEnum(Name = @"ContactNotFound", Value = 35)]
        ContactNotFound = 35,
        [ProtoBuf.ProtoEnum(Name = @"ContactIsReadonly", Value = 36)]
        ContactIsReadonly = 36,
        [ProtoBuf.ProtoEnum(Name = @"ActionIsNotAllowed", Value = 37)]
        ActionIsNotAllowed = 37,
        [ProtoBuf.ProtoEnum(Name = @"FileNotFound", Value = 38)]
        FileNotFound = 38,
        [ProtoBuf.ProtoEnum(Name = @"OwnRecordingsDenied", Value = 39)]
        OwnRecordingsDenied = 39,
        [ProtoBuf.ProtoEnum(Name = @"InvalidValue", Value = 40)]
        InvalidValue = 40,
        [ProtoBuf.ProtoEnum(Name = @"InvalidMedia", Value = 41)]
        InvalidMedia = 41,
        [ProtoBuf.ProtoEnum(Name = @"InvalidOperation", Value = 42)]
        InvalidOperation = 42,
        [ProtoBuf.ProtoEnum(Name = @"OperationFailed", Value = 43)]
        OperationFailed = 43,
        /// <summary>
        /// Any added code needs a number that no other member uses, on both the server and the
        /// clients.
        /// </summary>
        [ProtoBuf.ProtoEnum(Name = @"StillProcessing", Value = 44)]
        StillProcessing = 44,
        /// <summary>
        /// Named by the messaging gateway (005), which takes an acknowledge with it as no
        /// conversation.
        /// </summary>
        [ProtoBuf.ProtoEnum(Name = @"End", Value = 45)]
        End = 45
    }
}
