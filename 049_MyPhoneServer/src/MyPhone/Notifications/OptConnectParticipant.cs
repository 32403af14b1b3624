/*
 * Selects this connection, the other one, or both. BOTH_CONNECTIONS is 3, which equals
 * THIS_CONNECTION | OTHER_CONNECTION (1 | 2).
 */
using System.ComponentModel.DataAnnotations;

namespace MyPhone.Notifications
{
    [ProtoBuf.ProtoContract(Name = @"OptConnectParticipant")]
    public enum OptConnectParticipant
    {

        [ProtoBuf.ProtoEnum(Name = @"THIS_CONNECTION", Value = 1)]
        THIS_CONNECTION = 1,
        [ProtoBuf.ProtoEnum(Name = @"OTHER_CONNECTION", Value = 2)]
        OTHER_CONNECTION = 2,
        [ProtoBuf.ProtoEnum(Name = @"BOTH_CONNECTIONS", Value = 3)]
        BOTH_CONNECTIONS = 3
    }
}
