/*
 * Maps queue_performance_overview, which pairs each queue with an extension. Each row holds
 * queue-level received and answered counts beside the extension's answered and dropped counts and
 * its talk time, read by Entity Framework Core through the attributes shown.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace _BRIVOLIA.Reports.Models;

[Table("queue_performance_overview")]
public class XQueuePerformanceOverview
{
    /// <summary>
    /// QueueDisplayName carries no [Key]. Identity comes from QueueDn together with ExtensionDn, so
    /// two queues with the same display name keep distinct key values.
    /// </summary>
    [Key]                               [Column("queue_dn")]             public string?   QueueDn           { get; set; }
    [Column("queue_display_name")]                                   public string?   QueueDisplayName  { get; set; }
    [Key]                               [Column("extension_dn")]         public string?   ExtensionDn       { get; set; }
    [Column("extension_display_name")]                               public string?   ExtensionDisplayName { get; set; }
    /// <summary>
    /// Queue counts and extension counts sit in one row. XQueuePerformanceTotals carries
    /// queue-level figures keyed by queue_dn.
    /// </summary>
    [Column("queue_received_count")]    public long?    QueueReceivedCount    { get; set; }
    [Column("extension_answered_count")] public long?    ExtensionAnsweredCount { get; set; }
    [Column("extension_dropped_count")]  public long?    ExtensionDroppedCount  { get; set; }
    [Column("talk_time")]                 public TimeSpan? TalkTime           { get; set; }
    [Column("queue_answered_count")]      public long?    QueueAnsweredCount  { get; set; }
}
