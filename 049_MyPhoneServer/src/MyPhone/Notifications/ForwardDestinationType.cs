/*
 * Lists where a forwarded call may be sent, with fixed protobuf wire numbers from 0 to 5.
 */
using System.ComponentModel.DataAnnotations;

namespace MyPhone.Notifications
{
    [ProtoBuf.ProtoContract(Name = @"ForwardDestinationType")]
    public enum ForwardDestinationType
    {

        /// <summary>
        /// FD_Disconnect is 0, so an unset destination type reads as disconnect rather than as a
        /// forward target.
        /// </summary>
        [ProtoBuf.ProtoEnum(Name = @"FD_Disconnect", Value = 0)]
        FD_Disconnect = 0,
        [ProtoBuf.ProtoEnum(Name = @"FD_VoiceMail", Value = 1)]
        FD_VoiceMail = 1,
        [ProtoBuf.ProtoEnum(Name = @"FD_Internal", Value = 2)]
        FD_Internal = 2,
        [ProtoBuf.ProtoEnum(Name = @"FD_External", Value = 3)]
        FD_External = 3,
        [ProtoBuf.ProtoEnum(Name = @"FD_Rebound", Value = 4)]
        FD_Rebound = 4,
        [ProtoBuf.ProtoEnum(Name = @"FD_Deflect", Value = 5)]
        FD_Deflect = 5
    }
}
