/*
 * Accepts a non-empty string only if SafeXDocument.Parse accepts it. Any exception counts as
 * invalid, and the parsed document is discarded. Null and empty pass.
 */
using GenericUtilsNet;
using System.ComponentModel.DataAnnotations;

namespace XAPI.Validators;

internal sealed class XmlStringAttribute : ValidationAttribute
{
    protected override ValidationResult? IsValid(object value, ValidationContext validationContext)
    {
        if (value is string text && !string.IsNullOrEmpty(text))
        {
            try
            {
                SafeXDocument.Parse(text);
            }
            catch
            {
                return new ValidationResult("WARNINGS.XAPI.INVALID");
            }
        }

        return ValidationResult.Success!;
    }
}
