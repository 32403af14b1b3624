/*
 * Maps queue_agents_chat_statistics_totals, one row per queue, with the same answered and
 * dealt-with counts as XQueueAgentsChatStatistics, but without an agent column.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace _BRIVOLIA.Reports.Models;

[Table("queue_agents_chat_statistics_totals")]
public class XQueueAgentsChatStatisticsTotals
{
    /// <summary>
    /// Queue alone carries [Key] here, unlike the per-agent class, where Dn is paired with it.
    /// </summary>
    [Key]                                [Column("queue")]            public string?   Queue            { get; set; }
    [Column("queue_display_name")]                                   public string?   QueueDisplayName { get; set; }
    [Column("answered_count")]           public long?    AnsweredCount { get; set; }
    [Column("dealt_with_count")]         public long?    DealtWithCount{ get; set; }
}
