/*
 * Checks that an integer rotation time lies between 1 and the limit from GetMaxRotation,
 * inclusive. The check runs only when the phone system service is available.
 */
using System.ComponentModel.DataAnnotations;
using SOLLAVEX.Configuration;

namespace XAPI.Validators;

/// <summary>
/// A <see cref="ValidationAttribute"/> that checks if a rotation time is valid
/// </summary>
internal sealed class RotationAttribute : ValidationAttribute
{
    /// <inheritdoc/>
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value is int valueToCheck
            && validationContext.GetService(typeof(IPhoneSystem)) is IPhoneSystem ps)
        {
            if (valueToCheck < 1 || valueToCheck > GetMaxRotation(ps))
            {
                return new ValidationResult("WARNINGS.XAPI.INVALID");
            }
        }
        return ValidationResult.Success;
    }

    /// <summary>
    /// The limit is always 30 and the phone system argument is not read, so 30 passes while 0 and
    /// 31 fail.
    /// </summary>
    private static int GetMaxRotation(IPhoneSystem ps) => 30;
}
