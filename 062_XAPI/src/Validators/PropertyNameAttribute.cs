/*
 * Fails a non-empty string that contains any character upper-casing changes, that is, a lowercase
 * letter. Digits, underscores and other caseless characters pass, as do empty strings and
 * non-string values.
 */
using System.ComponentModel.DataAnnotations;

namespace XAPI.Validators;

/// <summary>
/// A <see cref="ValidationAttribute"/> that checks if a Property Name contains no lower case characters
/// </summary>
internal sealed class PropertyNameAttribute : ValidationAttribute
{
    private static bool IsValidName(string input)
    {
        for (int i = 0; i < input.Length; i++)
        {
            if (Char.ToUpperInvariant(input[i]) != input[i])
                return false;
        }
        return true;
    }
    /// <inheritdoc/>
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        // No required or uniqueness test is made here: MAX_SIZE passes and Max_Size fails.
        if (value is string str
            && !string.IsNullOrEmpty(str)
            && !IsValidName(str)
            )
        {
            return new ValidationResult("WARNINGS.XAPI.INVALID");
        }
        return ValidationResult.Success;
    }
}
