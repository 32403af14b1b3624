/*
 * Links an incoming number on a trunk to a template file and an inbound routing rule.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

[DataContract(Name = "DidNumber")]
public class XDidNumber
{
    [DataMember]
    [ShortString]
    [Key]
    public string? Number { get; set; }

    /// <summary>
    /// Both Number and TrunkId carry [Key], so the two together form a composite key.
    /// </summary>
    [DataMember]
    [Key]
    public int? TrunkId { get; set; }

    [DataMember]
    [ShortString]
    public string? TemplateFileName { get; set; }

    [DataMember]
    public XInboundRule? RoutingRule { get; set; }
}
