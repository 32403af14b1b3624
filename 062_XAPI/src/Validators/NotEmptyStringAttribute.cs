/*
 * Fails a string that is empty or only whitespace, after unwrapping an IComplexValue to its Value.
 * Null, or a value from which no string is obtained, passes.
 */
using System.ComponentModel.DataAnnotations;
using XAPI.Models;

namespace XAPI.Validators;

public sealed class NotEmptyStringAttribute : ValidationAttribute
{
    public NotEmptyStringAttribute() => ErrorMessage = "WARNINGS.XAPI.CAN_NOT_BE_EMPTY_STRING";

    public override bool IsValid(object? value)
    {
        var str = value as string ?? (value as IComplexValue)?.Value;
        return str is null || !string.IsNullOrWhiteSpace(str);
    }
}
