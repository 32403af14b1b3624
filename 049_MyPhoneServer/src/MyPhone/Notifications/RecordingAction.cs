/*
 * Lists the recording commands start, stop, pause and resume, numbered 0 to 3 for protobuf.
 */
using System.ComponentModel.DataAnnotations;

namespace MyPhone.Notifications
{
    [ProtoBuf.ProtoContract(Name = @"RecordingAction")]
    public enum RecordingAction
    {

        /// <summary>
        /// Start is 0, so an unset action reads as Start.
        /// </summary>
        [ProtoBuf.ProtoEnum(Name = @"Start", Value = 0)]
        Start = 0,
        [ProtoBuf.ProtoEnum(Name = @"Stop", Value = 1)]
        Stop = 1,
        [ProtoBuf.ProtoEnum(Name = @"Pause", Value = 2)]
        Pause = 2,
        [ProtoBuf.ProtoEnum(Name = @"Resume", Value = 3)]
        Resume = 3
    }
}
