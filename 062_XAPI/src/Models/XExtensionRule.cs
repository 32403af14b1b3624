/*
 * Pairs a caller ID with a destination and an hours schedule to form one per-extension forwarding
 * rule.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

using SOLLAVEX.Configuration;

using XAPI.Validators;

namespace XAPI.Models;

[DataContract(Name = "ExtensionRule")]
public record XExtensionRule : XSnapshot
{
    /// <summary>
    /// This is init-only, unlike Destination and Hours, so it is fixed once the record is built.
    /// </summary>
    [DataMember, LongString] public string? CallerId { get; init; }
    [DataMember] public XDestination? Destination { get; set; }
    [DataMember] public XSchedule? Hours { get; set; }
}
