/*
 * Base record that gives derived contracts an optional identifier, mapped to the name ID and
 * excluded from audit. It also starts the member printing that derived records extend.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using System.Text;
using _BRIVOLIA.AuditLog;
using XAPI.Serialization;

namespace XAPI.Models;

/// <summary>
/// Serves as a valuable property to ensure methods, which may otherwise produce identical
/// parameter types, do not inadvertently collide with one another.
/// </summary>
public record XSnapshot
{
    [DataMember]
    [Pbx(Name = "ID"), AuditIgnore]
    public int? Id { get; set; }

    /// <inheritdoc/>
    public override string ToString()
    {
        var builder = new StringBuilder();

        builder.Append(nameof(XSnapshot));
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');

        return builder.ToString();
    }

    /// <inheritdoc/>
    protected virtual bool PrintMembers(StringBuilder builder)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

        builder.Append("Id = ");
        // An unset Id prints as empty text, as in XSnapshot { Id =  }.
        builder.Append(Id.ToString());

        // Always returns true, so derived PrintMembers overrides always write a comma after the
        // Id.
        return true;
    }
}
