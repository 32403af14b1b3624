/*
 * Holds international number formatting settings: an Enabled switch, country and area codes with
 * flags to remove them, national and international codes, and a prefix.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

[DataContract(Name = "E164Settings")]
public class XE164Settings
{
    [DataMember]
    public bool? Enabled { get; set; }

    [DataMember]
    [ShortString]
    public string? CountryCode { get; set; }

    [DataMember]
    [ShortString]
    public string? CountryName { get; set; }

    [DataMember]
    public bool? RemoveCountryCode { get; set; }

    [DataMember]
    public bool? RemoveAreaCode { get; set; }

    [DataMember]
    [ShortString]
    public string? AreaCode { get; set; }

    [DataMember]
    [ShortString]
    public string? NationalCode { get; set; }

    /// <summary>
    /// InternationalCode carries NotEmptyString but, unlike the other strings here, no ShortString.
    /// </summary>
    [DataMember]
    [NotEmptyString]
    public string? InternationalCode { get; set; }

    [DataMember]
    [ShortString]
    public string? Prefix { get; set; }
}
