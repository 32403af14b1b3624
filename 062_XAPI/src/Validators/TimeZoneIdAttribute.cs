/*
 * Accepts a time zone id of at most three characters, digits only; null and non-string values
 * pass.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace XAPI.Validators;

internal sealed partial class TimeZoneIdAttribute : ValidationAttribute
{
    public const int MaxLength = 3;

    /// <summary>
    /// The star allows an empty match, so an empty string also passes; "123" passes, while "1234"
    /// and "1a" fail.
    /// </summary>
    [GeneratedRegex(@"^[0-9]*$", RegexOptions.Compiled)]
    private static partial Regex _regex();

    protected override ValidationResult IsValid(object value, ValidationContext validationContext)
    {
        string tzId = value as string;
        if (tzId != null && (tzId.Length > MaxLength || !_regex().IsMatch(tzId)))
        {
            return new ValidationResult("WARNINGS.XAPI.INVALID");
        }

        return ValidationResult.Success!;
    }
}
