/*
 * The interpolated pattern becomes ^[0-9]{1,9}$, so 1234 passes and a ten-digit string fails. An
 * empty string passes, as with any RegularExpressionAttribute.
 */
using System.ComponentModel.DataAnnotations;

namespace XAPI.Validators;

/// <summary>
/// A <see cref="ValidationAttribute"/> that checks if a string is a valid brivolia pin code
/// </summary>
public sealed partial class PinNumberAttribute : RegularExpressionAttribute
{
    public const int MaxLength = 9;

    public PinNumberAttribute() : base($"^[0-9]{{1,{MaxLength}}}$")
    {
        this.ErrorMessage = "WARNINGS.XAPI.INVALID_PIN_NUMBER";
    }
}
