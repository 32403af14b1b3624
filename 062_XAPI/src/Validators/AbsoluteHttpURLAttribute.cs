/*
 * Passes non-string values and the empty string; any other string must be an absolute http or
 * https URL (GenericValidators.IsAbsoulteHTTPUrl).
 */
using System.ComponentModel.DataAnnotations;
using GenericUtilsNet;

namespace XAPI.Validators;

public sealed class AbsoluteHttpURLAttribute : ValidationAttribute
{
    public AbsoluteHttpURLAttribute() => ErrorMessage = "WARNINGS.XAPI.INVALID";

    public override bool IsValid(object value)
        => value is not string url || url == "" || GenericValidators.IsAbsoulteHTTPUrl(url);
}
