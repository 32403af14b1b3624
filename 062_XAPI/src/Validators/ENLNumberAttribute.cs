/*
 * A DN number: digits only, as long as the phone system's extension number length (parameter ENL)
 * when that is set. Null, the empty string and non-string values pass.
 */
using System.ComponentModel.DataAnnotations;
using ExtensionUtils;
using SOLLAVEX.Configuration;

namespace XAPI.Validators;

public sealed class ENLNumberAttribute : ValidationAttribute
{
    public ENLNumberAttribute() => ErrorMessage = "WARNINGS.XAPI.INVALID";

    protected override ValidationResult IsValid(object value, ValidationContext validationContext)
    {
        if (value is not string number || number == "")
            return ValidationResult.Success;
        if (!number.All(char.IsAsciiDigit))
            return new ValidationResult(ErrorMessage);
        var enl = (validationContext.GetService(typeof(IPhoneSystem)) as IPhoneSystem)?.GetENL() ?? 0;
        return enl > 0 && number.Length != enl ? new ValidationResult(ErrorMessage) : ValidationResult.Success;
    }
}
