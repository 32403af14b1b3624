/*
 * A provisioned desk phone serialized as Phone, adding its template, name, MAC, interface,
 * provisioning links and settings to the snapshot base.
 */
using System.Runtime.Serialization;
using XAPI.Filters;
using XAPI.Validators;

namespace XAPI.Models;

[DataContract(Name = "Phone")]
public record XPhone : XSnapshot
{
    [DataMember][LongString]
    public string? TemplateName { get; set; }

    [DataMember][LongString]
    public string? Name { get; set; }

    [DataMember][MacAddress]
    public string? MacAddress { get; set; }
    
    [DataMember][LocalInterface]
    public string? Interface { get; set; }
    
    /// <summary>
    /// Unlike the fields above, the two provisioning links carry no validation attribute.
    /// </summary>
    [DataMember]
    public string? ProvisioningLinkLocal { get; set; }
    
    [DataMember]
    public string? ProvisioningLinkExt { get; set; }
    
    [DataMember]
    public XPhoneSettings? Settings { get; set; }
}
