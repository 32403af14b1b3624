/*
 * Queue agent entry that pairs a required extension number with an optional skill group and a
 * display name left out of audit logging.
 */
using SOLLAVEX.Configuration;

namespace XAPI.Models;

[System.Runtime.Serialization.DataContract(Name = "QueueAgent")]
public record XQueueAgent : XSnapshot
{
    [System.Runtime.Serialization.DataMember()]
    [System.ComponentModel.DataAnnotations.Required]
    [XAPI.Validators.ShortString()]
    public string Number
    {
        get; init;
    } = string.Empty;

    [System.Runtime.Serialization.DataMember()]
    [XAPI.Validators.ShortString()]
    public string SkillGroup
    {
        get; init;
    }

    [System.Runtime.Serialization.DataMember(), _BRIVOLIA.AuditLog.AuditIgnore()]
    public string Name
    {
        get; set;
    }
}
