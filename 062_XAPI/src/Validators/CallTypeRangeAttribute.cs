/*
 * A call type's prefix or number length: a comma-separated list whose entries are digits or ranges
 * of digits ("0", "00,011", "7-10"). Null, the empty string and non-string values pass.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace XAPI.Validators;

public sealed partial class CallTypeRangeAttribute : ValidationAttribute
{
    public CallTypeRangeAttribute() => ErrorMessage = "WARNINGS.XAPI.INVALID";

    [GeneratedRegex(@"^\s*\d+(\s*-\s*\d+)?\s*(,\s*\d+(\s*-\s*\d+)?\s*)*$")]
    private static partial Regex Ranges();

    public override bool IsValid(object value)
        => value is not string str || str == "" || Ranges().IsMatch(str);
}
