/*
 * Describes one phone for health reporting by extension, model, firmware, MAC address, template
 * and IP address, all as plain strings with no validation attributes.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace XAPI.Models;

/// <summary>
/// Encapsulates phone-related properties.
/// </summary>
[DataContract(Name = "SystemHealthPhoneInfo")]
public class XSystemHealthPhoneInfo
{
    [DataMember]
    public string Extension { get; set; }

    [DataMember]
    public string Model { get; set; }

    [DataMember]
    public string Firmware { get; set; }

    [DataMember]
    public string Mac { get; set; }

    [DataMember]
    public string Template { get; set; }

    [DataMember]
    public string IP { get; set; }
}
