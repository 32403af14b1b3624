/*
 * A DID (inbound number mask) may hold only the characters GenericValidators.InvalidDIDChars does
 * not match. Null and non-string values pass.
 */
using System.ComponentModel.DataAnnotations;
using GenericUtilsNet;

namespace XAPI.Validators;

public sealed class DidAttribute : ValidationAttribute
{
    public DidAttribute() => ErrorMessage = "WARNINGS.XAPI.INVALID";

    public override bool IsValid(object value)
        => value is not string did || !GenericValidators.InvalidDIDChars().IsMatch(did);
}
