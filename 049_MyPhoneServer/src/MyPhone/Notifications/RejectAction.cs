/*
 * Lists the ways to reject a call: terminate, busy or no answer, numbered 0 to 2. RA_Terminate is
 * the default for an unset value.
 */
using System.ComponentModel.DataAnnotations;

namespace MyPhone.Notifications
{
    [ProtoBuf.ProtoContract(Name = @"RejectAction")]
    public enum RejectAction
    {

        [ProtoBuf.ProtoEnum(Name = @"RA_Terminate", Value = 0)]
        RA_Terminate = 0,
        [ProtoBuf.ProtoEnum(Name = @"RA_Busy", Value = 1)]
        RA_Busy = 1,
        [ProtoBuf.ProtoEnum(Name = @"RA_NoAnswer", Value = 2)]
        RA_NoAnswer = 2
    }
}
