/*
 * Holds one audit row's fields: who acted and from which address, the action, the object affected,
 * and its before/after data.
 */
namespace _BRIVOLIA.AuditLog;

public class AuditEntry
{
    public int Id { get; set; }
    public DateTime Timestamp { get; set; }
    public string User { get; set; }
    public string Ip { get; set; }
    public AuditActionType Action { get; set; }
    public int ObjectType { get; set; }
    public string ObjectName { get; set; }
    public string PrevData { get; set; }
    public string NewData { get; set; }
}
