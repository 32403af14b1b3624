/*
 * A value type that pairs a message with a participant, each identified by an int id and a string
 * gid.
 */
namespace MyPhoneServer.Common;

internal struct DeliveryRecord
{
    public int MessageId;
    public string MessageGid;
    public int ParticipantId;
    public string ParticipantGid;
}
