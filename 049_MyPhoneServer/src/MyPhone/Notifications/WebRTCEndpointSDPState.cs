/*
 * Names the states of a WebRTC endpoint's SDP exchange, covering offer, answer, confirm, reject
 * and terminate plus in-progress variants, as protobuf values numbered 0 to 10.
 */
using System.ComponentModel.DataAnnotations;

namespace MyPhone.Notifications
{
    [ProtoBuf.ProtoContract(Name = @"WebRTCEndpointSDPState")]
    public enum WebRTCEndpointSDPState
    {

        /// <summary>
        /// The numbers are not ordered by stage. WRTCTerminate is 0 and the default for an unset
        /// field, while WRTCInitial is the highest at 10. Comparing values with &lt; or &gt; does
        /// not give a sequence.
        /// </summary>
        [ProtoBuf.ProtoEnum(Name = @"WRTCTerminate", Value = 0)]
        WRTCTerminate = 0,
        [ProtoBuf.ProtoEnum(Name = @"WRTCOffer", Value = 1)]
        WRTCOffer = 1,
        [ProtoBuf.ProtoEnum(Name = @"WRTCAnswer", Value = 2)]
        WRTCAnswer = 2,
        [ProtoBuf.ProtoEnum(Name = @"WRTCConfirm", Value = 3)]
        WRTCConfirm = 3,
        [ProtoBuf.ProtoEnum(Name = @"WRTCRequestForOffer", Value = 4)]
        WRTCRequestForOffer = 4,
        [ProtoBuf.ProtoEnum(Name = @"WRTCReject", Value = 5)]
        WRTCReject = 5,
        /// <summary>
        /// Values 6 to 9 are the progress forms of the offer, answer and confirm names used at 1 to
        /// 3.
        /// </summary>
        [ProtoBuf.ProtoEnum(Name = @"WRTCProcessingOffer", Value = 6)]
        WRTCProcessingOffer = 6,
        [ProtoBuf.ProtoEnum(Name = @"WRTCPreparingOffer", Value = 7)]
        WRTCPreparingOffer = 7,
        [ProtoBuf.ProtoEnum(Name = @"WRTCAnswerProvided", Value = 8)]
        WRTCAnswerProvided = 8,
        [ProtoBuf.ProtoEnum(Name = @"WRTCConfirmed", Value = 9)]
        WRTCConfirmed = 9,
        [ProtoBuf.ProtoEnum(Name = @"WRTCInitial", Value = 10)]
        WRTCInitial = 10
    }
}
