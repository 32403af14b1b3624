/*
 * Every string, even an empty one, is checked with GenericValidators.IsValidPhone and fails with
 * the invalid key if rejected. Null and non-string values pass.
 */
using System.ComponentModel.DataAnnotations;
using GenericUtilsNet;

namespace XAPI.Validators;

/// <summary>
/// <see cref="ValidationAttribute"/> that ensures
/// the string value is a valid number.
/// </summary>
internal sealed class PhoneNumberAttribute : ValidationAttribute
{
    /// <inheritdoc/>
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value is string phone
            && !GenericValidators.IsValidPhone(phone))
        {
            return new ValidationResult("WARNINGS.XAPI.INVALID");
        }
        return ValidationResult.Success;
    }
}
