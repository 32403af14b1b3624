/*
 * Every entry of a list of e-mail addresses must pass the Email check and be non-empty; null and
 * non-array values pass.
 */
using System.ComponentModel.DataAnnotations;
using GenericUtilsNet;

namespace XAPI.Validators;

public sealed class EmailListAttribute : ValidationAttribute
{
    public EmailListAttribute() => ErrorMessage = "WARNINGS.XAPI.INVALID";

    public override bool IsValid(object value)
        => value is not string[] emails || emails.All(e => !string.IsNullOrEmpty(e) && e.IsValidEmail());
}
