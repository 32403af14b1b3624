/*
 * Tracks a queued call through three dealing stages: NotDealt 0, Dealing 1 and Dealt 2. An unset
 * value therefore means not dealt.
 */
using System.ComponentModel.DataAnnotations;

namespace MyPhone.Notifications
{
    [ProtoBuf.ProtoContract(Name = @"QueueCallDealStatus")]
    public enum QueueCallDealStatus
    {

        [ProtoBuf.ProtoEnum(Name = @"NotDealt", Value = 0)]
        NotDealt = 0,
        [ProtoBuf.ProtoEnum(Name = @"Dealing", Value = 1)]
        Dealing = 1,
        [ProtoBuf.ProtoEnum(Name = @"Dealt", Value = 2)]
        Dealt = 2
    }
}
