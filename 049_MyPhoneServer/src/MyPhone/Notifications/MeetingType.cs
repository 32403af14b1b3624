/*
 * Gives the meeting kinds on the wire: AudioConference 0, WebMeeting 1 and Mixed 2. An unset field
 * therefore reads as AudioConference.
 */
using System.ComponentModel.DataAnnotations;

namespace MyPhone.Notifications
{
    [ProtoBuf.ProtoContract(Name = @"MeetingType")]
    public enum MeetingType
    {

        [ProtoBuf.ProtoEnum(Name = @"AudioConference", Value = 0)]
        AudioConference = 0,
        [ProtoBuf.ProtoEnum(Name = @"WebMeeting", Value = 1)]
        WebMeeting = 1,
        [ProtoBuf.ProtoEnum(Name = @"Mixed", Value = 2)]
        Mixed = 2,
        [ProtoBuf.ProtoEnum(Name = @"OutboundAudio", Value = 3)]
        OutboundAudio = 3,
        [ProtoBuf.ProtoEnum(Name = @"Internal", Value = 4)]
        Internal = 4,
    }
}
