/*
 * Queue manager entry with a required extension number and a display name that audit logging
 * skips.
 */
using SOLLAVEX.Configuration;

namespace XAPI.Models;

[System.Runtime.Serialization.DataContract(Name = "QueueManager")]
public record XQueueManager : XSnapshot
{
    [System.Runtime.Serialization.DataMember()]
    [System.ComponentModel.DataAnnotations.Required]
    [XAPI.Validators.ShortString()]
    public string Number
    {
        // The empty default still fails Required, so the number must always be supplied.
        get; init;
    } = string.Empty;

    [System.Runtime.Serialization.DataMember(), _BRIVOLIA.AuditLog.AuditIgnore()]
    public string Name
    {
        get; set;
    }
}
