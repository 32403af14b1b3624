/*
 * A password made of latin letters and digits only; null and the empty string pass (no password),
 * as do non-string values.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace XAPI.Validators;

public sealed partial class AlphaNumericPasswordAttribute : ValidationAttribute
{
    public AlphaNumericPasswordAttribute() => ErrorMessage = "WARNINGS.XAPI.INVALID";

    [GeneratedRegex("^[A-Za-z0-9]*$")]
    private static partial Regex AlphaNumeric();

    public override bool IsValid(object value)
        => value is not string str || AlphaNumeric().IsMatch(str);
}
