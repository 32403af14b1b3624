/*
 * A call flow app's name names its folder: it must be a valid file name (Utilities.IsValidFilename).
 * Null and non-string values pass.
 */
using System.ComponentModel.DataAnnotations;
using GenericUtilsNet;

namespace XAPI.Validators;

public sealed class CallFlowNameAttribute : ValidationAttribute
{
    public CallFlowNameAttribute() => ErrorMessage = "WARNINGS.XAPI.INVALID";

    public override bool IsValid(object value)
        => value is not string name || name.IsValidFilename();
}
