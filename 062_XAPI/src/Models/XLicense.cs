/*
 * Carries a license's product code, country code and maintenance-expiry flag, each left null when
 * unknown.
 */
using System.Text.Json.Serialization;
using XAPI.Validators;
using System.Runtime.Serialization;

namespace XAPI.Models
{
  [DataContract(Name = "License")]
  public class XLicense
  {
    [DataMember]
    public string? ProductCode { get; set; }

    [DataMember]
    public string? CountryCode { get; set; }

    [DataMember]
    public bool? IsMaintainceExpired { get; set; }
  }
}
