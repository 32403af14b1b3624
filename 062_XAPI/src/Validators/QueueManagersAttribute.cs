/*
 * Fails a manager array in which two managers share a Number, and reports the duplicate key. Null,
 * an empty array and other types pass.
 */
using System.ComponentModel.DataAnnotations;
using XAPI.Models;

namespace XAPI.Validators;

/// <summary>
/// <see cref="ValidationAttribute"/> that checks that numbers of queue managers
/// aren't duplicated
/// </summary>
internal sealed class QueueManagersAttribute : ValidationAttribute
{
    /// <inheritdoc/>
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value is XQueueManager[] managers)
        {
            // After grouping by Number, any group with two or more managers is a repeat.
            if (managers.GroupBy(m => m.Number).Any(g => g.Count() > 1))
                return new ValidationResult("WARNINGS.XAPI.DUPLICATE");
        }
        return ValidationResult.Success;
    }
}
