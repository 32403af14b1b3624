/*
 * Gives the reasons an external chat session is closed, as protobuf enum values with fixed wire
 * numbers.
 */
using System.ComponentModel.DataAnnotations;

namespace MyPhone.Notifications
{
    [ProtoBuf.ProtoContract(Name = @"ExternalChatCloseReason")]
    public enum ExternalChatCloseReason
    {

        /// <summary>
        /// Values run from 0 to 6 with no gaps. ECCR_LogoutByAnonymous is 0, so an unset field of
        /// this type reads as it.
        /// </summary>
        [ProtoBuf.ProtoEnum(Name = @"ECCR_LogoutByAnonymous", Value = 0)]
        ECCR_LogoutByAnonymous = 0,
        [ProtoBuf.ProtoEnum(Name = @"ECCR_LogoutByExtension", Value = 1)]
        ECCR_LogoutByExtension = 1,
        [ProtoBuf.ProtoEnum(Name = @"ECCR_BlockedByExtension", Value = 2)]
        ECCR_BlockedByExtension = 2,
        [ProtoBuf.ProtoEnum(Name = @"ECCR_IsHandled", Value = 3)]
        ECCR_IsHandled = 3,
        [ProtoBuf.ProtoEnum(Name = @"ECCR_NoAgentsAvailable", Value = 4)]
        ECCR_NoAgentsAvailable = 4,
        [ProtoBuf.ProtoEnum(Name = @"ECCR_NotAvailable", Value = 5)]
        ECCR_NotAvailable = 5,
        [ProtoBuf.ProtoEnum(Name = @"ECCR_AutoClose", Value = 6)]
        ECCR_AutoClose = 6
    }
}
