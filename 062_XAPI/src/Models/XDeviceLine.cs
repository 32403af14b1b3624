/*
 * Maps a device key slot to a number and an optional name.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

[DataContract(Name = "DeviceLine")]
public class XDeviceLine
{
    /// <summary>
    /// Range alone lets null through, so Required rejects a missing key; the range is inclusive, so
    /// 0 and 500 pass and 501 fails.
    /// </summary>
    [DataMember]
    [Required]
    [Range(0, 500)]
    public int? Key { get; set; }

    [DataMember]
    [Required]
    [ENLNumber]
    public string? Number { get; set; }

    [DataMember]
    [LongString]
    public string? Name { get; set; }
}
