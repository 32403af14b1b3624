using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

/// <summary>
/// This class represents the JSON for XOutboundRoute.
/// </summary>
[DataContract(Name = "OutboundRoute")]
public class XOutboundRoute
{
    /// <summary>
    /// When "NoTrunk" is set for the trunk of a route, an error message will be returned when trying to make a call.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Integer".
    /// </remarks>
    public const int NoTrunk = -1;

    /// <summary>
    /// Numbers will be appended after they are dialed.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// </remarks>
    [DataMember]
    [ShortString]
    public string Append { get; set; }

    /// <summary>
    /// Override the Outbound Caller ID.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// Conditions:
    ///   1. Spaces are not allowed.
    /// </remarks>
    [DataMember]
    [ShortString]
    [Did]
    [NotStarCode]
    public string CallerID { get; set; }

    /// <summary>
    /// Numbers will be prepended after they are dialed.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// </remarks>
    [DataMember]
    [ShortString]
    public string Prepend { get; set; }

    /// <summary>
    /// The number of digits that will be removed before the remaining
    /// digits are parsed. DialedNumber strips all digits in the Prefix
    /// then StripDigits are removed from remaining.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Integer".
    /// Condition:
    ///   1. Value must be a non-negative value.
    /// </remarks>
    [DataMember]
    public byte? StripDigits { get; set; }

    /// <summary>
    /// The "Id" of the trunk to route the call through.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Integer".
    /// If you don't want route, set it to -1. This will return an error message!
    /// </remarks>
    [DataMember]
    [ConverterIgnore]
    public int? TrunkId { get; set; }

    /// <summary>
    /// The current name of the trunk that the route uses.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// </remarks>
    [DataMember]
    [ConverterIgnore]
    public string TrunkName { get; set; }
}
