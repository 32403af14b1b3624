/*
 * Extends XDN with a service account's API and call-control switches, its last-use time and its
 * peers. It prints the inherited members before its own.
 */
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;

namespace XAPI.Models;

/// <summary>
/// Represents the known service accounts used by BRIVOLIA applications to communicate with the server.
/// </summary>
[DataContract(Name = "ServicePrincipal")]
public record XServicePrincipal : XDN
{
    [DataMember]
    public bool? XAPIEnabled { get; set; }

    [DataMember]
    public bool? CallControlEnabled { get; set; }

    /// <summary>
    /// Init-only, so the value can be set when the object is created but not changed afterwards.
    /// </summary>
    [DataMember]
    public DateTimeOffset? LastUsed { get; init; }

    [DataMember]
    public XPeer[] Peers { get; set; }

    /// <inheritdoc/>
    public override string ToString()
    {
        var builder = new StringBuilder();

        builder.Append(nameof(XServicePrincipal));
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');

        return builder.ToString();
    }

    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder)
    {
        // The separator is written only when the base reports that it printed something.
        if (base.PrintMembers(builder))
            builder.Append(", ");
        builder.Append("XAPIEnabled = ");
        builder.Append(XAPIEnabled.ToString());
        builder.Append(", CallControlEnabled = ");
        builder.Append(CallControlEnabled.ToString());
        builder.Append(", LastUsed = ");
        // A null nullable prints as empty text, so an unset flag or time leaves its value blank.
        // Peers prints as the array's type name.
        builder.Append(LastUsed.ToString());
        builder.Append(", Peers = ");
        builder.Append(Peers);

        return true;
    }
}
