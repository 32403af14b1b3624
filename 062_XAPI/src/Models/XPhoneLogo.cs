/*
 * A phone logo serialized as PhoneLogo, keyed by file name and paired with a display name.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace XAPI.Models;

[DataContract(Name = "PhoneLogo")]
public class XPhoneLogo
{
    [DataMember, Key]
    public string? Filename { get; set; }

    [DataMember]
    public string? DisplayName { get; set; }
}
