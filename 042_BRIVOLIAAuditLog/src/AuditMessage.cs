/*
 * Holds fixed message text, used as the entry name when several items are deleted at once.
 */
namespace _BRIVOLIA.AuditLog
{
    //Some generic messages that can be used during auditing actions on the same properties
    public static class AuditMessage
    {
        public const string MassDelete = "Mass deletion has been performed";
    }
}
