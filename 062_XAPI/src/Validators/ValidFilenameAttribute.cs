/*
 * Rejects a non-empty string for which the IsValidFilename extension returns false; null, empty
 * and non-string values pass unchecked.
 */
using GenericUtilsNet;
using System.ComponentModel.DataAnnotations;

namespace XAPI.Validators;

internal class ValidFilenameAttribute : ValidationAttribute
{
    protected override ValidationResult? IsValid(object value, ValidationContext validationContext)
    {
        if (value is string filename && !string.IsNullOrEmpty(filename) && !filename.IsValidFilename())
        {
            return new ValidationResult("WARNINGS.XAPI.INVALID");
        }

        return ValidationResult.Success!;
    }
}
