/*
 * Digits only; null, the empty string and non-string values pass.
 */
using System.ComponentModel.DataAnnotations;

namespace XAPI.Validators;

public sealed class DigitsAttribute : ValidationAttribute
{
    public DigitsAttribute() => ErrorMessage = "WARNINGS.XAPI.INVALID";

    public override bool IsValid(object value)
        => value is not string str || str.All(char.IsAsciiDigit);
}
