/*
 * Rejects a gateway name that another gateway already uses while an external line is validated. It
 * checks only a non-empty string when the phone system and context bucket services are available
 * and the bucket's model is an ExternalLine; otherwise it passes.
 */
using System.ComponentModel.DataAnnotations;
using SOLLAVEX.Configuration;
using XAPI.Services;

namespace XAPI.Validators;

/// <summary>
/// <see cref="ValidationAttribute"/> for Gateway Name:
/// - fails if given Gateway Name is used already by another gateway
/// </summary>
internal sealed class GatewayNameAttribute : ValidationAttribute
{
    /// <inheritdoc/>
    protected override ValidationResult IsValid(object? value, ValidationContext validationContext)
    {
        if (value is string gwName and not "" && validationContext.GetService(typeof(IPhoneSystem)) is IPhoneSystem ps && validationContext.GetService(typeof(IContextBucketService)) is IContextBucketService iContext && iContext.Model is ExternalLine extLine)
        {
            using var gws = ps.GetAll<Gateway>().GetDisposer();
            // The line's own gateway is skipped, so keeping the current name passes. Names are
            // compared with ==, which is exact and case-sensitive.
            if (gws.Any(gw => gw.Name == gwName && gw.ID != extLine.Gateway.ID))
            {
                return new ValidationResult("WARNINGS.XAPI.ALREADY_IN_USE");
            }
        }

        return ValidationResult.Success;
    }
}
