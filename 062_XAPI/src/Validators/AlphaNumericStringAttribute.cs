/*
 * A string of latin letters and digits only; null, the empty string and non-string values pass.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace XAPI.Validators;

public sealed partial class AlphaNumericStringAttribute : ValidationAttribute
{
    public AlphaNumericStringAttribute() => ErrorMessage = "WARNINGS.XAPI.INVALID";

    [GeneratedRegex("^[A-Za-z0-9]*$")]
    private static partial Regex AlphaNumeric();

    public override bool IsValid(object value)
        => value is not string str || AlphaNumeric().IsMatch(str);
}
