/*
 * Describes one phone firmware file by filename, vendor, model and version, keyed by Id. The other
 * fields may be null.
 */
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

namespace XAPI.Models;

[DataContract(Name = "Firmware")]
public class XFirmware
{
    [Key,DataMember]
    public string Id { get; set; }
    [DataMember]
    public string? Filename { get; set; }
    [DataMember]
    public string? Vendor { get; set; }
    [DataMember]
    public string? Model { get; set; }
    [DataMember]
    public string? Version { get; set; }
}
