/*
 * Classifies shared files as unknown, image, audio or video for protobuf messages.
 */
using System.ComponentModel.DataAnnotations;

namespace MyPhone.Notifications
{
    [ProtoBuf.ProtoContract(Name = @"FileType")]
    public enum FileType
    {

        /// <summary>
        /// FT_Uknown is 0, so an unset file type reads as it.
        /// </summary>
        [ProtoBuf.ProtoEnum(Name = @"FT_Uknown", Value = 0)]
        FT_Uknown = 0,
        [ProtoBuf.ProtoEnum(Name = @"FT_Image", Value = 1)]
        FT_Image = 1,
        [ProtoBuf.ProtoEnum(Name = @"FT_Audio", Value = 2)]
        FT_Audio = 2,
        [ProtoBuf.ProtoEnum(Name = @"FT_Video", Value = 3)]
        FT_Video = 3
    }
}
