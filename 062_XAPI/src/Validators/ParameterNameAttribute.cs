/*
 * Validates a parameter name against the Parameter held in the context bucket. A new parameter
 * needs a non-empty, all-uppercase name that no existing parameter holds, while an existing
 * parameter must keep its name. Without the phone system, the context bucket or a Parameter model,
 * or for a non-string value, the check passes.
 */
using System.ComponentModel.DataAnnotations;
using SOLLAVEX.Configuration;
using XAPI.Services;

namespace XAPI.Validators;

/// <summary>
/// A <see cref="ValidationAttribute"/> that checks if a Parameter Name doesn't exist on creating
/// </summary>
internal sealed class ParameterNameAttribute : ValidationAttribute
{
    /// <summary>
    /// A character fails only if upper-casing changes it, so digits and underscores pass. MY_PARAM1
    /// passes and My_Param fails.
    /// </summary>
    private static bool IsValidName(string input)
    {
        for (int i = 0; i < input.Length; i++)
        {
            if (Char.ToUpperInvariant(input[i]) != input[i])
                return false;
        }
        return true;
    }
    /// <inheritdoc/>
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value is string str &&
            validationContext.GetService(typeof(IPhoneSystem)) is IPhoneSystem ps &&
            validationContext.GetService(typeof(IContextBucketService)) is IContextBucketService iContext &&
            iContext.Model is Parameter p)
        {
            // Parameter Name only can be edited when is creating

            if (p.ID == 0)
            {
                // ID 0 marks a parameter being created, and only then are the required, format and
                // uniqueness rules applied.
                if (string.IsNullOrEmpty(str))
                {
                    return new ValidationResult("WARNINGS.XAPI.REQUIRED");
                }

                if (!IsValidName(str))
                {
                    return new ValidationResult("WARNINGS.XAPI.INVALID");
                }

                // The lookup by name runs only after the format checks pass, and the returned
                // object is disposed when this scope ends.
                using var parameter = ps.GetParameterByName(str);
                if (parameter != null)
                {
                    return new ValidationResult("WARNINGS.XAPI.ALREADY_IN_USE");
                }
            }
            else if (p.Name != str)
            {
                // For an existing parameter, any change to the name fails, even a change of case
                // only.
                return new ValidationResult("WARNINGS.XAPI.INVALID");
            }
        }

        return ValidationResult.Success;
    }
}
