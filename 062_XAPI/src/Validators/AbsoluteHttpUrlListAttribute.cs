/*
 * Every entry of a string array must be an absolute http or https URL; null and other values
 * pass.
 */
using System.ComponentModel.DataAnnotations;
using GenericUtilsNet;

namespace XAPI.Validators;

public sealed class AbsoluteHttpUrlListAttribute : ValidationAttribute
{
    public AbsoluteHttpUrlListAttribute() => ErrorMessage = "WARNINGS.XAPI.INVALID";

    public override bool IsValid(object value)
        => value is not string[] urls || urls.All(url => url != null && GenericValidators.IsAbsoulteHTTPUrl(url));
}
