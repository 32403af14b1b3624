/*
 * Models the state of a license as the API reports it, covering its validity, limits, enabled
 * modules and the purchaser's contact details. XLicenseStatus is the object returned to clients.
 * XLicenseVersion breaks an app version into separate numeric parts.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using XAPI.Validators;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace XAPI.Models
{
  /// <summary>
  /// Every property is nullable, so a client must treat each one as possibly absent. LicenseKey
  /// carries [Key], which makes it the identifying key of this type in the data model.
  /// </summary>
  [DataContract(Name = "LicenseStatus")]
  public class XLicenseStatus
  {
    /// <summary>
    /// The license's unique key.
    /// </summary>
    [Key]
    [DataMember]
    [ShortString]
    public string? LicenseKey { get; set; }

    /// <summary>
    /// The product code.
    /// </summary>
    [DataMember]
    [ShortString]
    public string? ProductCode { get; set; }

    /// <summary>
    /// The expiration date of the license.
    /// </summary>
    [DataMember]
    [ShortString]
    public DateTimeOffset? ExpirationDate { get; set; }

    /// <summary>
    /// The expiration date of the maintenance.
    /// </summary>
    [DataMember]
    [ShortString]
    public DateTimeOffset? MaintenanceExpiresAt { get; set; }

    /// <summary>
    /// The license is activated or not.
    /// </summary>
    [DataMember]
    public bool? Activated { get; set; }

    /// <summary>
    /// The app version.
    /// </summary>
    [DataMember]
    [ShortString]
    public string? Version { get; set; }

    /// <summary>
    /// The license is active or not.
    /// </summary>
    [DataMember]
    public bool? LicenseActive { get; set; }

    /// <summary>
    /// A nullable flag where null means no value was given, which is distinct from false.
    /// </summary>
    [DataMember]
    public bool? Support { get; set; }

    /// <summary>
    /// The name of the reseller that sells this product.
    /// </summary>
    [DataMember]
    [ShortString]
    public string? ResellerName { get; set; }

    /// <summary>
    /// A nullable count; null means no value was given, and a caller must not read it as zero.
    /// </summary>
    [DataMember]
    public int? MaxSimCalls { get; set; }

    /// <summary>
    /// The EMail address that has purchased and will manage this license.
    /// </summary>
    [DataMember]
    [ShortString]
    public string? AdminEMail { get; set; }

    /// <summary>
    /// The EMail address.
    /// </summary>
    [DataMember]
    [ShortString]
    public string? EMail { get; set; }

    /// <summary>
    /// The name of the contact person from the purchase.
    /// </summary>
    [DataMember]
    [ShortString]
    public string? ContactName { get; set; }

    /// <summary>
    /// The company name that has purchased and will manage this license.
    /// </summary>
    [DataMember]
    [ShortString]
    public string? CompanyName { get; set; }

    /// <summary>
    /// List of activated modules.
    /// </summary>
    [DataMember]
    public List<string>? ActiveModules { get; set; }

    /// <summary>
    /// The name of the country.
    /// </summary>
    [DataMember]
    [ShortString]
    public string? CountryName { get; set; }

    /// <summary>
    /// The country code that the license is activated in.
    /// </summary>
    [DataMember]
    [ShortString]
    public string? CountryCode { get; set; }

    /// <summary>
    /// Follows the same rule as MaxSimCalls: it is a nullable count whose null must not be treated
    /// as zero.
    /// </summary>
    [DataMember]
    public int? SimMeetingParticipants { get; set; }

    /// <summary>
    /// The contact phone number from the purchase.
    /// </summary>
    [DataMember]
    [ShortString]
    public string? Telephone { get; set; }
  }

  /// <summary>
  /// The version parts are unsigned, so no part can be negative. Each part is nullable, so it can
  /// be left unset independently of the others.
  /// </summary>
  public class XLicenseVersion
  {
    /// <summary>
    /// The app major version.
    /// </summary>
    [DataMember]
    [ShortString]
    public uint? Major { get; set; }

    /// <summary>
    /// The app minor version.
    /// </summary>
    [DataMember]
    [ShortString]
    public uint? Minor { get; set; }

    /// <summary>
    /// The app build number.
    /// </summary>
    [DataMember]
    [ShortString]
    public uint? Build { get; set; }

    /// <summary>
    /// The app service pack version.
    /// </summary>
    [DataMember]
    [ShortString]
    public uint? SP { get; set; }
  }

}
