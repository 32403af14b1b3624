/*
 * An e-mail address (GenericValidators.IsValidEmail); null, the empty string and non-string values
 * pass.
 */
using System.ComponentModel.DataAnnotations;
using GenericUtilsNet;

namespace XAPI.Validators;

public sealed class EmailAttribute : ValidationAttribute
{
    public EmailAttribute() => ErrorMessage = "WARNINGS.XAPI.INVALID";

    public override bool IsValid(object value)
        => value is not string email || email == "" || email.IsValidEmail();
}
