/*
 * Defines the kinds of directory number as a protobuf enum. ProtoEnum fixes each wire number to
 * match the C# value, so server and clients exchange the number rather than the name.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace MyPhone.Notifications
{
    [ProtoBuf.ProtoContract(Name = @"DnType")]
    public enum DnType
    {

        /// <summary>
        /// Every value other than None is a distinct power of two, so several kinds can share one
        /// int without overlapping. For example, Queue | RingGroup is 2 | 4 = 6.
        /// </summary>
        [ProtoBuf.ProtoEnum(Name = @"None", Value = 0)]
        None = 0,
        [ProtoBuf.ProtoEnum(Name = @"Extension", Value = 1)]
        Extension = 1,
        [ProtoBuf.ProtoEnum(Name = @"Queue", Value = 2)]
        Queue = 2,
        [ProtoBuf.ProtoEnum(Name = @"RingGroup", Value = 4)]
        RingGroup = 4,
        [ProtoBuf.ProtoEnum(Name = @"IVR", Value = 8)]
        IVR = 8,
        [ProtoBuf.ProtoEnum(Name = @"Fax", Value = 16)]
        Fax = 16,
        [ProtoBuf.ProtoEnum(Name = @"Conference", Value = 32)]
        Conference = 32,
        [ProtoBuf.ProtoEnum(Name = @"Parking", Value = 64)]
        Parking = 64,
        [ProtoBuf.ProtoEnum(Name = @"ExternalLine", Value = 128)]
        ExternalLine = 128,
        [ProtoBuf.ProtoEnum(Name = @"SpecialMenu", Value = 256)]
        SpecialMenu = 256,
        [ProtoBuf.ProtoEnum(Name = @"Service", Value = 512)]
        Service = 512,
        [ProtoBuf.ProtoEnum(Name = @"Group", Value = 1024)]
        Group = 1024,
        [ProtoBuf.ProtoEnum(Name = @"Voicemail", Value = 2048)]
        Voicemail = 2048,
        [ProtoBuf.ProtoEnum(Name = @"WebMeeting", Value = 4096)]
        WebMeeting = 4096,
        [ProtoBuf.ProtoEnum(Name = @"WebclientUser", Value = 8192)]
        WebclientUser = 8192,
        [ProtoBuf.ProtoEnum(Name = @"WebStandaloneUser", Value = 16384)]
        WebStandaloneUser = 16384,
        [ProtoBuf.ProtoEnum(Name = @"Monitor", Value = 32768)]
        Monitor = 32768,
        [ProtoBuf.ProtoEnum(Name = @"InboundCampaign", Value = 65536)]
        InboundCampaign = 65536,
        [ProtoBuf.ProtoEnum(Name = @"OutboundCampaign", Value = 131072)]
        OutboundCampaign = 131072,
        [ProtoBuf.ProtoEnum(Name = @"Any", Value = -1)]
        Any = -1,
    }
}
