/*
 * Describes a schedule as an hour-rule type, a holiday flag and up to 100 custom periods, and
 * defines value equality and text output for it.
 */
using SOLLAVEX.Configuration;

using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;
using System.Text;
using System.Xml.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

/// <summary>
/// Two schedules are equal when the type and holiday flag match and either both period arrays are
/// null or both have the same length and every period appears the same number of times in each.
/// Period order therefore does not matter, and the record's == operator uses this comparison.
/// </summary>
[DataContract(Name = "Schedule")]
public record XSchedule
{
    /// <summary>
    /// Parent group's schedule type business/normal/holiday/custom.
    /// </summary>
    [DataMember, Required]
    public RuleHoursType? Type { get; set; }

    /// <summary>
    /// Is Holida DN enabled or not.
    /// </summary>
    [DataMember]
    public bool? IgnoreHolidays { get; set; }

    /// <summary>
    /// Gets or sets custom schedules periods.
    /// </summary>
    [DataMember, PeriodList, MaxLength(100)]
    public XPeriod[]? Periods { get; set; }

    /// <inheritdoc/>
    public virtual bool Equals(XSchedule? other)
        => other is not null
        && Type == other.Type
        && IgnoreHolidays == other.IgnoreHolidays
        && (Periods is null
            ? other.Periods is null
            : other.Periods is not null
                && Periods.Length == other.Periods.Length
                && Periods.All(p => Periods.Count(p.Equals) == other.Periods.Count(p.Equals)));

    /// <inheritdoc/>
    public override int GetHashCode() => HashCode.Combine(Type, IgnoreHolidays, Periods?.Length);

    /// <inheritdoc/>
    public override string ToString()
    {
        var builder = new StringBuilder();

        builder.Append(nameof(XSchedule));
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');

        return builder.ToString();
    }

    /// <inheritdoc/>
    protected virtual bool PrintMembers(StringBuilder builder)
    {
        // Throws when the stack is nearly exhausted, which guards deep recursion while nested
        // values print.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

        builder.Append("Type = ");
        builder.Append(Type.ToString());
        builder.Append(", IgnoreHolidays = ");
        builder.Append(IgnoreHolidays.ToString());
        builder.Append(", Periods = ");
        // Appending the array prints its type name, not the periods inside it.
        builder.Append(Periods);

        return true;
    }
}
