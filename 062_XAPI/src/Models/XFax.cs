/*
 * Describes a fax device as an XDN record with its own credentials, an outbound caller ID and a
 * fax server flag.
 */
using System.Runtime.Serialization;
using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

[DataContract(Name = "Fax")]
public record XFax : XDN
{
    [DataMember, NotEmptyString, ShortString, AuthId]
    public string? AuthID { get; set; }
    [DataMember, NotEmptyString, Password]
    public string? AuthPassword { get; set; }
    [DataMember, ShortString]
    public string? OutboundCallerId { get; set; }

    /// <summary>
    /// Nullable, so a missing value stays distinct from false.
    /// </summary>
    [DataMember, ConverterIgnore]
    public bool? FaxServer { get; set; }
}
