/*
 * An email template keyed by its TemplatePath, with sender, subject, body, language, and flags
 * marking it as the default or as a conference template.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

[DataContract(Name = "EmailTemplate")]
public class XEmailTemplate
{
    [DataMember]
    [Key, Required]
    public string? TemplatePath { get; set; }

    [DataMember]
    [ShortString]
    public string? From { get; set; }

    [DataMember]
    [LongString]
    public string? Subject { get; set; }

    /// <summary>
    /// Required rejects a null or empty body, and MaxLength caps the body at 102400 characters.
    /// </summary>
    [DataMember]
    [Required, MaxLength(102400)]
    public string? Body { get; set; }

    [DataMember]
    [ShortString]
    public string? Lang { get; set; }

    [DataMember]
    public bool? IsDefault { get; set; }

    [DataMember]
    [LongString]
    public string? Name { get; set; }

    [DataMember]
    public bool? IsConference { get; set; }
}
