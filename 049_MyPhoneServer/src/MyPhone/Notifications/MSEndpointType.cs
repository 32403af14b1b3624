/*
 * Lists the endpoint kinds Local, External, Stun and Tunnel, numbered 1 to 4 for protobuf. No
 * member is 0, the default of an unset value.
 */
using System.ComponentModel.DataAnnotations;

namespace MyPhone.Notifications
{
    [ProtoBuf.ProtoContract(Name = @"MSEndpointType")]
    public enum MSEndpointType
    {

        [ProtoBuf.ProtoEnum(Name = @"Local", Value = 1)]
        Local = 1,
        [ProtoBuf.ProtoEnum(Name = @"External", Value = 2)]
        External = 2,
        [ProtoBuf.ProtoEnum(Name = @"Stun", Value = 3)]
        Stun = 3,
        [ProtoBuf.ProtoEnum(Name = @"Tunnel", Value = 4)]
        Tunnel = 4
    }
}
