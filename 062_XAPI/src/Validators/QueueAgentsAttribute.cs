/*
 * Fails an agent array in which two agents share a Number, and reports the duplicate key. Null, an
 * empty array and other types pass.
 */
using System.ComponentModel.DataAnnotations;
using XAPI.Models;

namespace XAPI.Validators;

/// <summary>
/// <see cref="ValidationAttribute"/> that checks that numbers of queue agents
/// aren't duplicated
/// </summary>
internal sealed class QueueAgentsAttribute : ValidationAttribute
{
    /// <inheritdoc/>
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value is XQueueAgent[] agents)
        {
            // After grouping by Number, any group with two or more agents is a repeat.
            if (agents.GroupBy(a => a.Number).Any(g => g.Count() > 1))
                return new ValidationResult("WARNINGS.XAPI.DUPLICATE");
        }
        return ValidationResult.Success;
    }
}
