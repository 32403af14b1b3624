/*
 * A dial code (feature code) is dialed on a phone: digits, '*' and '#' only, at most 10 of them.
 * Null, the empty string (no code) and non-string values pass.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace XAPI.Validators;

public sealed partial class DialCodeAttribute : ValidationAttribute
{
    public DialCodeAttribute() => ErrorMessage = "WARNINGS.XAPI.INVALID";

    [GeneratedRegex(@"^[0-9*#]{0,10}$")]
    private static partial Regex Code();

    public override bool IsValid(object value)
        => value is not string str || Code().IsMatch(str);
}
