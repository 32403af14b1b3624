/*
 * A phone model serialized as PhoneModel, with name, user agent, URL and flags for adding it and
 * for CanBeSBC.
 */
using System.Runtime.Serialization;

namespace XAPI.Models;

[DataContract(Name = "PhoneModel")]
public class XPhoneModel
{
    [DataMember]
    public bool? AddAllowed { get; set; }

    [DataMember]
    public string? Name { get; set; }

    [DataMember]
    public string? UserAgent { get; set; }

    [DataMember]
    public string? URL { get; set; }

    [DataMember]
    public bool? CanBeSBC { get; set; }
}
