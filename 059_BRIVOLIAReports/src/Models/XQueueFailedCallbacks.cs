/*
 * Maps queue_failed_callbacks, where each row records one failed callback. It holds the call time,
 * number, callback number, ring time and queue number, which Entity Framework Core reads through
 * the attributes shown.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace _BRIVOLIA.Reports.Models;

[Table("queue_failed_callbacks")]
public class XQueueFailedCallbacks
{
    [Key]                               [Column("calltime")]     public DateTime? CallTime     { get; set; }
    [Key]                               [Column("dn")]           public string?   Dn           { get; set; }
    [Key]                               [Column("callbackno")]   public string?   CallbackNo   { get; set; }
    [Column("ringtime")]                public TimeSpan? RingTime  { get; set; }
    /// <summary>
    /// QueueDnNumber carries no [Key]. Only CallTime, Dn and CallbackNo mark the row's identity.
    /// </summary>
    [Column("queue_dn_number")]         public string?   QueueDnNumber { get; set; }
}
