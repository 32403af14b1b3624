/*
 * Describes the WebRTC hold state of a call as protobuf values 0 to 3.
 */
using System.ComponentModel.DataAnnotations;

namespace MyPhone.Notifications
{
    [ProtoBuf.ProtoContract(Name = @"WebRTCHoldState")]
    public enum WebRTCHoldState
    {

        /// <summary>
        /// BOTH is 3, which equals HELD | HOLD (1 | 2). NOHOLD is 0 and is the default.
        /// </summary>
        [ProtoBuf.ProtoEnum(Name = @"WebRTCHoldState_NOHOLD", Value = 0)]
        WebRTCHoldState_NOHOLD = 0,
        [ProtoBuf.ProtoEnum(Name = @"WebRTCHoldState_HELD", Value = 1)]
        WebRTCHoldState_HELD = 1,
        [ProtoBuf.ProtoEnum(Name = @"WebRTCHoldState_HOLD", Value = 2)]
        WebRTCHoldState_HOLD = 2,
        [ProtoBuf.ProtoEnum(Name = @"WebRTCHoldState_BOTH", Value = 3)]
        WebRTCHoldState_BOTH = 3
    }
}
