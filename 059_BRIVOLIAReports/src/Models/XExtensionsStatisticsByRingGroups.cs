/*
 * Maps extensions_statistics_by_ring_groups, giving for each ring group and extension the display
 * names, the extension's answered count and a sentiment score. Entity Framework Core reads it
 * through the attributes shown.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace _BRIVOLIA.Reports.Models;

[Table("extensions_statistics_by_ring_groups")]
public class XExtensionsStatisticsByRingGroups
{
    /// <summary>
    /// RingGroupDn and ExtensionDn both carry [Key]. An extension that belongs to two ring groups
    /// therefore appears in two rows, one per group.
    /// </summary>
    [Key]                                    [Column("ring_group_dn")]           public string?   RingGroupDn           { get; set; }
    [Column("ring_group_display_name")]                                          public string?   RingGroupDisplayName  { get; set; }
    [Key]                                    [Column("extension_dn")]            public string?   ExtensionDn           { get; set; }
    [Column("extension_display_name")]                                           public string?   ExtensionDisplayName  { get; set; }
    [Column("extension_answered_count")] public long?    ExtensionAnsweredCount { get; set; }
    [Column("sentiment_score")] public int? SentimentScore { get; set; }

}
