/*
 * Snapshot record holding a Number that is checked by ShortString and UniqueDNNumber, plus its
 * groups and transcription mode.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

[DataContract(Name = "DN")]
public record XDN : XSnapshot
{
    [DataMember]
    [ShortString]
    [UniqueDNNumber]
    public string? Number { get; set; }

    /// <summary>
    /// Groups and TranscriptionMode are init-only, so they can be set only while the object is
    /// being created.
    /// </summary>
    [DataMember]
    [ConverterIgnore]
    public XUserGroup[]? Groups { get; init; }

    [DataMember]
    [ConverterIgnore]
    public XTranscriptionType? TranscriptionMode { get; init; }
}
