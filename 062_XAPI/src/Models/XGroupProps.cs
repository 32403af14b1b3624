/*
 * A group's (company's) limits and subscription data, read from its properties.
 */
using System.Runtime.Serialization;
using ExtensionUtils.Models;

namespace XAPI.Models;

/// <summary>
/// Serialized under the contract name GroupProps rather than its CLR name, and each property is
/// nullable, so a limit with no value stays null instead of defaulting to zero.
/// </summary>
[DataContract(Name = "GroupProps")]
public class XGroupProps
{
    [DataMember]
    public int? SbcMaxCount { get; set; }

    [DataMember]
    public int? PersonalContactsMaxCount { get; set; }

    [DataMember]
    public XStartupLicense? StartupLicense { get; set; }

    [DataMember]
    public int? OutboundRulesMaxCount { get; set; }

    [DataMember]
    public int? LiveChatMaxCount { get; set; }

    [DataMember]
    public int? DectMaxCount { get; set; }

    [DataMember]
    public int? PromptsMaxCount { get; set; }

    /// <summary>
    /// DateTimeOffset keeps the offset the expiry was given with, so comparing it with another
    /// instant takes time zones into account.
    /// </summary>
    [DataMember]
    public DateTimeOffset? SubcriptionExpireDate { get; set; }

    /// <summary>
    /// The number range bounds are strings, so leading zeros in a number are kept as written.
    /// </summary>
    [DataMember]
    public string? UserNumberFrom { get; set; }

    [DataMember]
    public string? UserNumberTo { get; set; }

    [DataMember]
    public int? TrunksMaxCount { get; set; }

    [DataMember]
    public string? TrunkNumberFrom { get; set; }

    [DataMember]
    public string? TrunkNumberTo { get; set; }

    [DataMember]
    public string? SystemNumberFrom { get; set; }

    [DataMember]
    public string? SystemNumberTo { get; set; }

    [DataMember]
    public string? Fqdn { get; set; }

    [DataMember]
    public string? Subscription { get; set; }

    [DataMember]
    public string? SubscriptionType { get; set; }

    [DataMember]
    public string? ResellerId { get; set; }

    [DataMember]
    public string? ResellerName { get; set; }

    [DataMember]
    public string? StartupOwnerEmail { get; set; }
}
