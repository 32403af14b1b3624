/*
 * Describes one time zone, linking its Id and common name to IANA and Windows names.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace XAPI.Models;

[DataContract(Name = "TimeZone")]
public class XTimeZone
{
    /// <summary>
    /// Each name defaults to empty, which Required rejects, so every name must be set to pass
    /// validation.
    /// </summary>
    [DataMember]
    [Required]
    public string Id { get; set; } = string.Empty;


    [DataMember]
    [Required]
    public string Name { get; set; } = string.Empty;

    [DataMember]
    [Required]
    public string IanaName { get; set; } = string.Empty;

    [DataMember]
    [Required]
    public string WindowsName { get; set; } = string.Empty;
}
