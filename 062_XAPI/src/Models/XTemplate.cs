/*
 * Holds one editable content template: a required Id and optional Content.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace XAPI.Models;

public class XTemplate
{
    [DataMember]
    [Required]
    public string Id { get; set; }

    [DataMember]
    public string Content { get; set; }
}
