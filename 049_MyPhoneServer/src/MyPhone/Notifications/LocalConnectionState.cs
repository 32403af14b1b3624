/*
 * Gives the states of a local call connection as protobuf enum values numbered 0 to 5.
 */
using System.ComponentModel.DataAnnotations;

namespace MyPhone.Notifications
{
    [ProtoBuf.ProtoContract(Name = @"LocalConnectionState")]
    public enum LocalConnectionState
    {

        /// <summary>
        /// UnknownState is 0 and is what an unset field reads as. The values have no gaps, so any
        /// number above 5 matches no member.
        /// </summary>
        [ProtoBuf.ProtoEnum(Name = @"UnknownState", Value = 0)]
        UnknownState = 0,
        [ProtoBuf.ProtoEnum(Name = @"Ringing", Value = 1)]
        Ringing = 1,
        [ProtoBuf.ProtoEnum(Name = @"Dialing", Value = 2)]
        Dialing = 2,
        [ProtoBuf.ProtoEnum(Name = @"Connected", Value = 3)]
        Connected = 3,
        [ProtoBuf.ProtoEnum(Name = @"WaitingForNewParty", Value = 4)]
        WaitingForNewParty = 4,
        [ProtoBuf.ProtoEnum(Name = @"TryingToTransfer", Value = 5)]
        TryingToTransfer = 5
    }
}
