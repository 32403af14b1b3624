/*
 * Requires a provisioning file name of at least eight characters, using only letters, digits, dots
 * and underscores. Empty and non-string values pass.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace XAPI.Validators;

/// <summary>
/// A <see cref="ValidationAttribute"/> that checks if a string complies with the rules for prov file names
/// </summary>
internal sealed partial class ProvFileAttribute : ValidationAttribute
{
    [GeneratedRegex("^[\\._a-zA-Z0-9]{8,}$", RegexOptions.Compiled | RegexOptions.IgnoreCase)]
    private static partial Regex Regex();

    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value is string str
            && !string.IsNullOrEmpty(str)
            && !Regex().IsMatch(str)
            )
        {
            return new ValidationResult("WARNINGS.XAPI.INVALID");
        }
        return ValidationResult.Success;
    }
}
