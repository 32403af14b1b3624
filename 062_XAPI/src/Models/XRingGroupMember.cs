/*
 * Holds one ring group member's number and display name on top of the identifier inherited from
 * XSnapshot. Its ToString and PrintMembers pair renders the inherited members first, then its own.
 */
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;
using _BRIVOLIA.AuditLog;
using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

/// <summary>
/// Represents ring group members.
/// </summary>
[DataContract(Name = "RingGroupMember")]
public record XRingGroupMember : XSnapshot
{
    /// <summary>
    /// The member's directory number.
    /// </summary>
    [DataMember, ShortString]
    public string Number { get; set; }

    /// <summary>
    /// The members' display name.
    /// </summary>
    [AuditIgnore]
    [DataMember]

    public string Name { get; set; }

    /// <inheritdoc/>
    public override string ToString()
    {
        // XSnapshot.PrintMembers always returns true, so the comma separator is always written. A
        // member with Id 5, Number 100 and Name Ann prints as XRingGroupMember { Id = 5, Number =
        // 100, Name = Ann }.
        var builder = new StringBuilder();

        builder.Append(nameof(XRingGroupMember));
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');

        return builder.ToString();
    }

    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
            builder.Append(", ");
        builder.Append("Number = ");
        builder.Append(Number);
        builder.Append(", Name = ");
        builder.Append(Name);

        return true;
    }
}
