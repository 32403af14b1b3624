/*
 * Avatar shape enum whose data contract name drops the X prefix.
 */
using System.Runtime.Serialization;

namespace _BRIVOLIA.ExtensionUtils.Models;

[DataContract(Name = "AvatarStyle")]
public enum XAvatarStyle
{
    [EnumMember]
    Square = 0,

    [EnumMember]
    Circle = 1
}
