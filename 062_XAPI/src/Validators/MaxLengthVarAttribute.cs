/*
 * Limits a string's length to a number read from a phone system parameter each time validation
 * runs, and falls back to a default given with the attribute. Non-string values, or a context
 * without the phone system, pass.
 */
using System.ComponentModel.DataAnnotations;
using ConfigurationManagementModel;
using SOLLAVEX.Configuration;

namespace XAPI.Validators;

/// <summary>
/// <see cref="ValidationAttribute"/> that ensures
/// the string value is not longer than the max length taken from an IPhoneSystem parameter,
/// which can vary (e.g. the max length of the SIPSetup.ContactUser field in SBC)
/// </summary>
internal class MaxLengthVarAttribute(string propertyName, int defaultMaxLength) : ValidationAttribute
{
    private readonly string _propertyName = propertyName;
    private readonly int _defaultMaxLength = defaultMaxLength;

    /// <inheritdoc/>
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value is string str
            && validationContext.GetService(typeof(IPhoneSystem)) is IPhoneSystem ps)
        {
            // A parameter value that does not parse as an integer, including null, uses the
            // default. For example, a parameter of 40 rejects a 41-character string and accepts
            // one of 40 characters.
            if (!int.TryParse(ps.GetParameterValue(_propertyName), out int maxLength))
            {
                maxLength = _defaultMaxLength;
            }

            if (str.Length > maxLength)
            {
                return new ValidationResult("WARNINGS.XAPI.INVALID");
            }
        }

        return ValidationResult.Success;
    }
}
