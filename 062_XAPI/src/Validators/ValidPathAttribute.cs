/*
 * Rejects a non-empty string for which the IsValidSubPath extension returns false; null, empty and
 * non-string values pass unchecked.
 */
using GenericUtilsNet;
using System.ComponentModel.DataAnnotations;

namespace XAPI.Validators;

internal class ValidPathAttribute : ValidationAttribute
{
    protected override ValidationResult? IsValid(object value, ValidationContext validationContext)
    {
        if (value is string path && !string.IsNullOrEmpty(path) && !path.IsValidSubPath())
        {
            return new ValidationResult("WARNINGS.XAPI.INVALID");
        }

        return ValidationResult.Success!;
    }
}
