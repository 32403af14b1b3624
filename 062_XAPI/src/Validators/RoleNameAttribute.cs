/*
 * Accepts a string only if GroupHelper.RoleIndex returns zero or more for it. A negative index
 * fails with the invalid key, while null and non-string values pass.
 */
using System.ComponentModel.DataAnnotations;
using ExtensionUtils;

namespace XAPI.Validators;

/// <summary>
/// <see cref="ValidationAttribute"/> that ensures
/// the string value is an allowed role name.
/// </summary>
internal sealed class RoleNameAttribute : ValidationAttribute
{
    /// <inheritdoc/>
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value is string str
            && GroupHelper.RoleIndex(str) < 0)
            return new ValidationResult("WARNINGS.XAPI.INVALID");
        return ValidationResult.Success;
    }
}
