/*
 * Accepts a null password or one of 6 to 255 characters with no space character; only ' ' is
 * checked, so a tab passes.
 */
using System.ComponentModel.DataAnnotations;

namespace XAPI.Validators;

internal sealed class WeakPasswordAttribute : ValidationAttribute
{
    protected override ValidationResult IsValid(object value, ValidationContext validationContext)
    {
        string password = value as string;
        if (password != null && (password.Length > 255 || password.Length < 6 || password.Contains(' ')))
        {
            return new ValidationResult("WARNINGS.XAPI.INVALID_PASSWORD");
        }

        return ValidationResult.Success!;
    }
}
