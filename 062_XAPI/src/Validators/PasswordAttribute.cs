/*
 * Checks a password with PasswordGenerator.IsPasswordValid, after unwrapping an IComplexValue to
 * its Value. Null passes, while any string, even an empty one, is judged by the policy.
 */
using System.ComponentModel.DataAnnotations;
using GenericUtilsNet;
using XAPI.Models;

namespace XAPI.Validators;

/// <summary>
/// <see cref="ValidationAttribute"/> that ensures the, if not null
/// string value matches the strong password policy.
/// </summary>
internal sealed class PasswordAttribute : ValidationAttribute
{
    /// <inheritdoc/>
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        var str = value as string ?? (value as IComplexValue)?.Value;
        if (str is not null && !PasswordGenerator.IsPasswordValid(str))
        {
            return new ValidationResult("WARNINGS.XAPI.INVALID_PASSWORD");
        }

        return ValidationResult.Success;
    }
}
