/*
 * Rejects a string that the SanitizePrintableWithNR pattern matches, reporting the hex character
 * key, and a string longer than 255 characters, reporting the length key.
 */
using System.ComponentModel.DataAnnotations;
using GenericUtilsNet;

namespace XAPI.Validators;

/// <summary>
/// <see cref="ValidationAttribute"/> that ensures the string value is not longer than 255 characters
/// and len doesn't contain EOL chars
/// </summary>
internal sealed class NRLongStringAttribute : ValidationAttribute
{
    public NRLongStringAttribute()
    {
        ErrorMessage = "WARNINGS.LENGTH_NOT_MORE_255_CHARS";
    }

    public override bool IsValid(object? value)
    {
        if (value is string str)
        {
            // The character check runs first, so a long string that also contains such characters
            // reports the hex character key.
            if (GenericValidators.SanitizePrintableWithNR().IsMatch(str))
            {
                ErrorMessage = "WARNINGS.XAPI.INVALID_HEX_CHARACTER";
                return false;
            }
            if (str.Length > 255)
            {
                ErrorMessage = "WARNINGS.LENGTH_NOT_MORE_255_CHARS";
                return false;
            }
        }

        return true;
    }
}
