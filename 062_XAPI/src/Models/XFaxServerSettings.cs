/*
 * Holds fax server settings keyed by Number: credentials, a notification email, T.38 fallback,
 * cleanup options and remote storage.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

[DataContract(Name = "FaxServerSettings")]
public class XFaxServerSettings
{
    /// <summary>
    /// Marked required, so every object initializer must set Number; it is also the OData key.
    /// </summary>
    [Key, DataMember, ShortString] public required string Number { get; set; }
    [DataMember] public int? FaxServerId { get; set; }
    [DataMember, NotEmptyString, ShortString, AuthId] public string? AuthId { get; set; }
    /// <summary>
    /// Typed as ConcealedPassword rather than a plain string, unlike the fax device's AuthPassword.
    /// </summary>
    [DataMember, Password] public ConcealedPassword? AuthPassword { get; set; }
    [DataMember, Email] public string? Email { get; set; }
    [DataMember] public bool? G711ToT38Fallback { get; set; }
    [DataMember] public bool? AutoCleanup { get; set; }
    [DataMember] public int? MaxAge { get; set; }
    [DataMember] public bool? RemoteStorageEnabled { get; set; }
}
