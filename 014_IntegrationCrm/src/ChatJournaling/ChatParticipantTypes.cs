/*
 * Kind of a chat participant.
 */
namespace Integration.Crm.ChatJournaling
{
    internal enum ChatParticipantTypes
    {
    }
}
