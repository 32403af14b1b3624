/*
 * A click-to-call id is part of the public link: lower-case latin letters, digits, '-', '_' and
 * '.'; AllowUppercase lets upper-case letters in too. Null, the empty string and non-string values
 * pass.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace XAPI.Validators;

public sealed partial class ClickToCallIdAttribute : ValidationAttribute
{
    public ClickToCallIdAttribute() => ErrorMessage = "WARNINGS.XAPI.INVALID";

    public bool AllowUppercase { get; set; }

    [GeneratedRegex(@"^[a-z0-9\-_.]*$")]
    private static partial Regex LowerId();

    [GeneratedRegex(@"^[A-Za-z0-9\-_.]*$")]
    private static partial Regex AnyCaseId();

    public override bool IsValid(object value)
        => value is not string str || IsValid(str, AllowUppercase);

    public static bool IsValid(string value, bool allowUppercase)
        => (allowUppercase ? AnyCaseId() : LowerId()).IsMatch(value);
}
