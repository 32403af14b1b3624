/*
 * Checks whether auditing is on and records one entry from user, ip, action and object data.
 */
namespace _BRIVOLIA.AuditLog
{
    public interface IAuditLog
    {
        bool IsEnabled();
        void Record(string user, string ip, AuditActionType action, int objectType, string objectName = null,
            string prevData = null, string newData = null);
    }
}
