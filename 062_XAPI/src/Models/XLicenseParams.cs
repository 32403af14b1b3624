/*
 * Input a client supplies when registering a license, made of contact and company details; every
 * field is an optional string marked with the ShortString validator.
 */
using System.Text.Json.Serialization;
using XAPI.Validators;
using System.Runtime.Serialization;

namespace XAPI.Models
{
  public class XLicenseParams
  {
    [DataMember]
    [ShortString]
    public string? Email { get; set; }

    [DataMember]
    [ShortString]
    public string? CompanyName { get; set; }

    [DataMember]
    [ShortString]
    public string? ContactName { get; set; }

    [DataMember]
    [ShortString]
    public string? Country { get; set; }

    [DataMember]
    [ShortString]
    public string? Phone { get; set; }
  }
}
