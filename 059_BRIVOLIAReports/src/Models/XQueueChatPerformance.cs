/*
 * Maps queue_chat_performance, one row per queue. Each row holds the display name, number of
 * agents, and incoming, answered and abandoned chat counts, read by Entity Framework Core through
 * the attributes shown.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace _BRIVOLIA.Reports.Models;

[Table("queue_chat_performance")]
public class XQueueChatPerformance
{
    [Key]                                [Column("queue")]            public string?   Queue            { get; set; }
    [Column("queue_display_name")]                                   public string?   QueueDisplayName { get; set; }
    /// <summary>
    /// All counts are nullable long, so a null must be handled before comparing or summing them.
    /// </summary>
    [Column("quantity_agents")]          public long?    QuantityAgents   { get; set; }
    [Column("incoming_count")]           public long?    IncomingCount    { get; set; }
    [Column("answered_count")]           public long?    AnsweredCount    { get; set; }
    [Column("abandoned_count")]          public long?    AbandonedCount   { get; set; }
}
