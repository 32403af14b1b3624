/*
 * Maps queue_callbacks, one row per queue number, with a dn column and counts of received calls,
 * callbacks and failed callbacks. Entity Framework Core reads it through the attributes shown.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace _BRIVOLIA.Reports.Models;

[Table("queue_callbacks")]
public class XQueueCallbacks
{
    [Key]                                [Column("queue_dn_number")]   public string?   QueueDnNumber   { get; set; }
    [Column("dn")]                       public string?   Dn           { get; set; }
    [Column("received_count")]           public long?      ReceivedCount  { get; set; }
    [Column("callbacks_count")]          public long?      CallbacksCount { get; set; }
    /// <summary>
    /// Failed callbacks come as their own column beside CallbacksCount. Either may be null.
    /// </summary>
    [Column("fail_callbacks_count")]     public long?      FailCallbacksCount { get; set; }
}
