/*
 * Tells whether a local connection belongs to a conference, and if so of which kind.
 */
using System.ComponentModel.DataAnnotations;

namespace MyPhone.Notifications
{
    [ProtoBuf.ProtoContract(Name = @"LocalConnectionConferenceType")]
    public enum LocalConnectionConferenceType
    {

        /// <summary>
        /// LCCT_NotAConference is 0, so a connection with this field unset reads as not in a
        /// conference.
        /// </summary>
        [ProtoBuf.ProtoEnum(Name = @"LCCT_NotAConference", Value = 0)]
        LCCT_NotAConference = 0,
        [ProtoBuf.ProtoEnum(Name = @"LCCT_AdHocPublic", Value = 1)]
        LCCT_AdHocPublic = 1,
        [ProtoBuf.ProtoEnum(Name = @"LCCT_AdHocPrivate", Value = 2)]
        LCCT_AdHocPrivate = 2,
        [ProtoBuf.ProtoEnum(Name = @"LCCT_Scheduled", Value = 3)]
        LCCT_Scheduled = 3,
        [ProtoBuf.ProtoEnum(Name = @"LCCT_Conference", Value = 4)]
        LCCT_Conference = 4,
        [ProtoBuf.ProtoEnum(Name = @"LCCT_PAPIConference", Value = 5)]
        LCCT_PAPIConference = 5,
    }
}
