/*
 * An outbound call rule, a record extending XSnapshot, whose name, prefix patterns, unique
 * priority and number-length ranges describe which calls it covers, with routes naming the trunks
 * those calls use.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

/// <summary>
/// This class represents the JSON for XOutboundRule.
/// </summary>
[DataContract(Name = "OutboundRule")]
public record XOutboundRule : XSnapshot
{
    /// <summary>
    /// Must be non-empty and fit the short-string limit.
    /// </summary>
    [DataMember]
    [ShortString]
    [NotEmptyString]
    public string Name { get; set; }

    /// <summary>
    /// The user enters the pattern to match against in the Prefix box, one per line.
    /// </summary>
    [DataMember]
    [LongString]
    [ConverterIgnore]
    public string Prefix { get; set; }

    /// <remarks>
    /// JSON schema type is "Integer".
    /// </remarks>
    [DataMember]
    [UniquePriority]
    public int? Priority { get; set; }

    /// <summary>
    /// Kept as one string, not as XNumberLengthRange objects.
    /// </summary>
    [DataMember]
    [ConverterIgnore]
    [LongString]
    public string NumberLengthRanges { get; set; }

    /// <summary>
    /// MaxLength here caps the number of group ids at 100, not the length of any string.
    /// </summary>
    [DataMember]
    [ConverterIgnore]
    [MaxLength(100)]
    public int[] GroupIds { get; set; }

    /// <summary>
    /// At most 100 routes; a route whose TrunkId is NoTrunk (-1) returns an error when a call is
    /// made.
    /// </summary>
    [DataMember]
    [ConverterIgnore]
    [MaxLength(100)]
    public XOutboundRoute[] Routes { get; set; }

    [DataMember]
    [ConverterIgnore]
    [MaxLength(100)]
    public XDNRange[] DNRanges { get; set; }

    /// <summary>
    /// Defines if the rule is an emergency rule.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// </remarks>
    [DataMember]
    [ConverterIgnore]
    public bool? EmergencyRule { get; set; }

    [DataMember]
    [ConverterIgnore]
    public string[] GroupNames { get; set; }
}
