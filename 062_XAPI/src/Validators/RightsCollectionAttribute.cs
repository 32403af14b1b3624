/*
 * Fails a rights array in which two entries share a RoleName, and reports the duplicate key. Null,
 * an empty array and other types pass.
 */
using System.ComponentModel.DataAnnotations;
using XAPI.Models;

namespace XAPI.Validators;

/// <summary>
/// <see cref="ValidationAttribute"/> that checks that rolenames
/// aren't duplicated in <see cref="XRights"/> collection.
/// </summary>
internal sealed class RightsCollectionAttribute : ValidationAttribute
{
    /// <inheritdoc/>
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value is XRights[] rights)
        {
            // After grouping by RoleName, any group with two or more entries is a repeat.
            if (rights.GroupBy(x => x.RoleName).Any(g => g.Count() > 1))
                return new ValidationResult("WARNINGS.XAPI.DUPLICATE");
        }
        return ValidationResult.Success;
    }
}
