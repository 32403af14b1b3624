/*
 * Maps queue_agents_chat_statistics, giving per agent and queue the display names, answered chat
 * count and dealt-with count, read by Entity Framework Core through the attributes shown.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace _BRIVOLIA.Reports.Models;

[Table("queue_agents_chat_statistics")]
public class XQueueAgentsChatStatistics
{
    /// <summary>
    /// Dn and Queue both carry [Key], so an agent serving two queues gives two rows.
    /// </summary>
    [Key]                                [Column("dn")]              public string?   Dn              { get; set; }
    [Column("dn_display_name")]                                    public string?   DnDisplayName   { get; set; }
    [Key]                                [Column("queue")]           public string?   Queue           { get; set; }
    [Column("queue_display_name")]                                 public string?   QueueDisplayName{ get; set; }
    [Column("answered_count")]           public long?    AnsweredCount { get; set; }
    /// <summary>
    /// DealtWithCount is a separate column from AnsweredCount and is not computed from it here.
    /// </summary>
    [Column("dealt_with_count")]         public long?    DealtWithCount{ get; set; }
}
