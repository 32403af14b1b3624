/*
 * Names the user storage folders, such as voicemail, recordings, configuration, greetings,
 * notifications and group prompts, as protobuf values.
 */
using System.ComponentModel.DataAnnotations;

namespace MyPhone.Notifications
{
    [ProtoBuf.ProtoContract(Name = @"UsersFolder")]
    public enum UsersFolder
    {

        /// <summary>
        /// VoiceMailFolder is 0, so an unset folder reads as voicemail. The values run with no gaps
        /// up to GroupPrompts at 5.
        /// </summary>
        [ProtoBuf.ProtoEnum(Name = @"VoiceMailFolder", Value = 0)]
        VoiceMailFolder = 0,
        [ProtoBuf.ProtoEnum(Name = @"RecordingFolder", Value = 1)]
        RecordingFolder = 1,
        [ProtoBuf.ProtoEnum(Name = @"ConfigurationFolder", Value = 2)]
        ConfigurationFolder = 2,
        [ProtoBuf.ProtoEnum(Name = @"GreetingsFolder", Value = 3)]
        GreetingsFolder = 3,
        [ProtoBuf.ProtoEnum(Name = @"NotificationsFolder", Value = 4)]
        NotificationsFolder = 4,
        [ProtoBuf.ProtoEnum(Name = @"GroupPrompts", Value = 5)]
        GroupPrompts = 5
    }
}
