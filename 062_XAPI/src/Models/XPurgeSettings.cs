/*
 * Holds purge options: an optional Start to Stop time range and an All flag.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace XAPI.Models;

[DataContract(Name = "PurgeSettings")]
public class XPurgeSettings
{
    [DataMember(Name = "Stop")]
    public DateTimeOffset? Stop { get; set; }
    [DataMember(Name = "Start")]
    public DateTimeOffset? Start { get; set; }
    /// <summary>
    /// All is the entity key and is required, so a null value fails validation even though the type
    /// is nullable.
    /// </summary>
    [Key]
    [Required]
    [DataMember(Name = "All")]
    public bool? All { get; set; }
}
