/*
 * Fails a period list in which two periods on the same day of the week share a Start time or share
 * a Stop time. Other values pass.
 */
using System.ComponentModel.DataAnnotations;
using XAPI.Models;

namespace XAPI.Validators;

/// <summary>
/// <see cref="ValidationAttribute"/> that checks that timestamps
/// for a day of week aren't duplicated
/// </summary>
internal sealed class PeriodListAttribute : ValidationAttribute
{
    /// <inheritdoc/>
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value is XPeriod[] periods)
        {
            if (periods.GroupBy(p => p.DayOfWeek).Any(group =>
                {
                    XPeriod[] dayPeriods = group.ToArray();
                    // Comparing each set's size with the group size finds repeats. For example,
                    // Monday 09:00–12:00 and Monday 09:00–17:00 give one distinct Start for two
                    // periods, so the list fails.
                    return dayPeriods.Select(p => p.Start).ToHashSet().Count != dayPeriods.Length || dayPeriods.Select(p => p.Stop).ToHashSet().Count != dayPeriods.Length;
                })
            )
                return new ValidationResult("WARNINGS.XAPI.DUPLICATE");
        }
        return ValidationResult.Success;
    }
}
