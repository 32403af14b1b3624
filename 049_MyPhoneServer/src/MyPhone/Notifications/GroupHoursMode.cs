/*
 * Defines a group's hours mode: the default schedule or one of several forced states, sent as
 * protobuf values.
 */
using System.ComponentModel.DataAnnotations;

namespace MyPhone.Notifications
{
    [ProtoBuf.ProtoContract(Name = @"GroupHoursMode")]
    public enum GroupHoursMode
    {

        /// <summary>
        /// The force modes are powers of two (1, 2, 4, 8, 16) and GHM_Default is 0. A mask such as
        /// ForceClosed | ForceHoliday = 18 therefore keeps each bit separate.
        /// </summary>
        [ProtoBuf.ProtoEnum(Name = @"GHM_Default", Value = 0)]
        GHM_Default = 0,
        [ProtoBuf.ProtoEnum(Name = @"GHM_ForceOpened", Value = 1)]
        GHM_ForceOpened = 1,
        [ProtoBuf.ProtoEnum(Name = @"GHM_ForceClosed", Value = 2)]
        GHM_ForceClosed = 2,
        [ProtoBuf.ProtoEnum(Name = @"GHM_ForceBreak", Value = 4)]
        GHM_ForceBreak = 4,
        [ProtoBuf.ProtoEnum(Name = @"GHM_ForceCustomOperator", Value = 8)]
        GHM_ForceCustomOperator = 8,
        [ProtoBuf.ProtoEnum(Name = @"GHM_ForceHoliday", Value = 16)]
        GHM_ForceHoliday = 16
    }
}
