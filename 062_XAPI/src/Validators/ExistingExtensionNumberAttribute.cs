/*
 * The number must be that of an extension that exists in the phone system. Null, the empty string
 * and non-string values pass.
 */
using System.ComponentModel.DataAnnotations;
using SOLLAVEX.Configuration;

namespace XAPI.Validators;

public sealed class ExistingExtensionNumberAttribute : ValidationAttribute
{
    public ExistingExtensionNumberAttribute() => ErrorMessage = "WARNINGS.XAPI.INVALID";

    protected override ValidationResult IsValid(object value, ValidationContext validationContext)
    {
        if (value is not string number || number == "")
            return ValidationResult.Success;
        var phoneSystem = validationContext.GetService(typeof(IPhoneSystem)) as IPhoneSystem;
        return phoneSystem?.GetDNByNumber(number) is Extension
            ? ValidationResult.Success
            : new ValidationResult(ErrorMessage);
    }
}
