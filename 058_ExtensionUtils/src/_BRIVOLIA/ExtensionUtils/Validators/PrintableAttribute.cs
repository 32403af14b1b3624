/*
 * Validates string properties for printable content and a maximum length, and reports any failure
 * through a translation key stored in ErrorMessage.
 */
using System.ComponentModel.DataAnnotations;
using GenericUtilsNet;

namespace _BRIVOLIA.ExtensionUtils.Validators;

/// <summary>
/// Makes sure the field is printable (no newlines) and don't exceed the allowed maximum length.
/// </summary>
/// <param name="length">Maximum length</param>
public class PrintableAttribute(int length) : ValidationAttribute
{
    /// <inheritdoc/>
    public override bool IsValid(object? value)
    {
        if (value is string str)
        {
            // Any match of the SanitizePrintable pattern fails the value before its length is
            // looked at.
            if (GenericValidators.SanitizePrintable().IsMatch(str))
            {
                ErrorMessage = "WARNINGS.XAPI.INVALID_HEX_CHARACTER";
                return false;
            }
            else if (str.Length > length)
            {
                // Only limits of 50, 255 and 2048 have their own message keys; any other limit,
                // such as 100, reports the generic invalid key.
                if (length == 50)
                    ErrorMessage = "WARNINGS.LENGTH_NOT_MORE_50_CHARS";
                else if (length == 255)
                    ErrorMessage = "WARNINGS.LENGTH_NOT_MORE_255_CHARS";
                else if (length == 2048)
                    ErrorMessage = "WARNINGS.XAPI.LENGTH_NOT_MORE_2048_CHARS";
                else
                    ErrorMessage = "WARNINGS.XAPI.INVALID";

                return false;
            }
        }

        // Null and non-string values always pass.
        return true;
    }
}
