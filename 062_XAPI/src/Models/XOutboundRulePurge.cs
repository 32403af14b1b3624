using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace XAPI.Models;

/// <summary>
/// This class represents the JSON for XOutboundRulePurge.
/// </summary>
public class XOutboundRulePurge
{
    /// <summary>
    /// The value to be set.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Array[Integer]".
    /// </remarks>
    [DataMember]
    [Required]
    [MaxLength(1000)]
    public int[] Ids { get; set; }
}
