/*
 * Gives the meeting roles Organizer 0, Moderator 1 and Participant 2. Since Organizer is 0, an
 * unset role reads as organizer, not participant.
 */
using System.ComponentModel.DataAnnotations;

namespace MyPhone.Notifications
{
    [ProtoBuf.ProtoContract(Name = @"WebMeetingRole")]
    public enum WebMeetingRole
    {

        [ProtoBuf.ProtoEnum(Name = @"Organizer", Value = 0)]
        Organizer = 0,
        [ProtoBuf.ProtoEnum(Name = @"Moderator", Value = 1)]
        Moderator = 1,
        [ProtoBuf.ProtoEnum(Name = @"Participant", Value = 2)]
        Participant = 2
    }
}
