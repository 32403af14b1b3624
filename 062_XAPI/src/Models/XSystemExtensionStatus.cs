/*
 * Reports one extension's number, type, name and registration state, all settable only when the
 * object is created.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace XAPI.Models;

/// <summary>
/// Depicts the status of individual extensions.
/// </summary>
[DataContract(Name = "SystemExtensionStatus")]
public class XSystemExtensionStatus
{
    /// <summary>
    /// The number is the entity key, so each status is identified by it.
    /// </summary>
    [DataMember, Key]
    public string Number { get; init; }

    [DataMember]
    public string Type { get; init; }

    [DataMember]
    public bool? IsRegistered { get; init; }

    [DataMember]
    public string Name { get; init; }
}
