/*
 * Names three actions on a forwarding profile's status override, numbered 1 to 3 on the wire.
 */
using System.ComponentModel.DataAnnotations;

namespace MyPhone.Notifications
{
    [ProtoBuf.ProtoContract(Name = @"FPStatusOverrideAction")]
    public enum FPStatusOverrideAction
    {

        /// <summary>
        /// No member is 0, so default(FPStatusOverrideAction) is not a named action.
        /// </summary>
        [ProtoBuf.ProtoEnum(Name = @"FPOverride_ResetOverrideProfile", Value = 1)]
        FPOverride_ResetOverrideProfile = 1,
        [ProtoBuf.ProtoEnum(Name = @"FPOverride_SetAsOverrideProfile", Value = 2)]
        FPOverride_SetAsOverrideProfile = 2,
        [ProtoBuf.ProtoEnum(Name = @"FPOverride_SetCurrentLeaveOverride", Value = 3)]
        FPOverride_SetCurrentLeaveOverride = 3
    }
}
