/*
 * Maps queue_performance_totals, one row per queue, with its display name, received count, and the
 * answered and dropped counts of its extensions. Entity Framework Core reads it through the
 * attributes shown.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace _BRIVOLIA.Reports.Models;

[Table("queue_performance_totals")]
public class XQueuePerformanceTotals
{
    /// <summary>
    /// The key here is queue_dn, while XQueuePerformanceOverview is keyed by queue_dn and
    /// extension, so rows are matched across the two by QueueDn.
    /// </summary>
    [Key]                               [Column("queue_dn")]           public string?   QueueDn           { get; set; }
    [Column("queue_display_name")]                                   public string?   QueueDisplayName  { get; set; }
    [Column("queue_received_count")]                                 public long?    QueueReceivedCount    { get; set; }
    [Column("extension_answered_count")] public long?    ExtensionAnsweredCount { get; set; }
    [Column("extension_dropped_count")]  public long?    ExtensionDroppedCount  { get; set; }
}
