/*
 * Selects which contact fields a search matches, as protobuf enum values that work as bits.
 */
using System.ComponentModel.DataAnnotations;

namespace MyPhone.Notifications
{
    [ProtoBuf.ProtoContract(Name = @"SearchByMask")]
    public enum SearchByMask
    {

        /// <summary>
        /// Each value is its own bit, so fields combine into one mask. For example, FirstName |
        /// LastName | Email = 1 + 2 + 8 = 11. No member is 0, so an empty mask has no name.
        /// </summary>
        [ProtoBuf.ProtoEnum(Name = @"SBM_FirstName", Value = 1)]
        SBM_FirstName = 1,
        [ProtoBuf.ProtoEnum(Name = @"SBM_LastName", Value = 2)]
        SBM_LastName = 2,
        [ProtoBuf.ProtoEnum(Name = @"SBM_Company", Value = 4)]
        SBM_Company = 4,
        [ProtoBuf.ProtoEnum(Name = @"SBM_Email", Value = 8)]
        SBM_Email = 8,
        [ProtoBuf.ProtoEnum(Name = @"SBM_ExtNumber", Value = 16)]
        SBM_ExtNumber = 16,
        [ProtoBuf.ProtoEnum(Name = @"SBM_OtherNumber", Value = 32)]
        SBM_OtherNumber = 32
    }
}
