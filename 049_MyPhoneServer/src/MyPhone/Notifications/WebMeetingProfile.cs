/*
 * Chooses between web meeting (0) and webinar (1) on the wire. Because it is 0, Webmeeting is the
 * default.
 */
using System.ComponentModel.DataAnnotations;

namespace MyPhone.Notifications
{
    [ProtoBuf.ProtoContract(Name = @"WebMeetingProfile")]
    public enum WebMeetingProfile
    {

        [ProtoBuf.ProtoEnum(Name = @"Webmeeting", Value = 0)]
        Webmeeting = 0,
        [ProtoBuf.ProtoEnum(Name = @"Webinar", Value = 1)]
        Webinar = 1
    }
}
