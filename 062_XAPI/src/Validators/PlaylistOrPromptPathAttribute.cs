/*
 * Checks that a non-empty path names an existing playlist or prompt for the current tenant,
 * through the phone system's IsValidPlaylistOrPrompt. Empty or non-string values, or a context
 * without both the phone system and the tenant services, pass. A failed lookup reports the
 * not-found key.
 */
using System.ComponentModel.DataAnnotations;
using ExtensionUtils.Tenants;
using SOLLAVEX.Configuration;
using XAPI.Extensions;

namespace XAPI.Validators;

/// <summary>
/// <see cref="ValidationAttribute"/> that ensures
/// the string value is an existing file in 'Audio Files' or 'Animation Files' folders
/// </summary>
public sealed class PlaylistOrPromptPathAttribute : ValidationAttribute
{
    protected override ValidationResult? IsValid(object? value, ValidationContext context)
    {
        if (value is string path
            && !string.IsNullOrEmpty(path)
            && context.GetService(typeof(IPhoneSystem)) is IPhoneSystem ps
            && context.GetService(typeof(ITenant)) is ITenant tenant)
        {
            if (!ps.IsValidPlaylistOrPrompt(tenant, path))
            {
                return new ValidationResult("WARNINGS.XAPI.NOT_FOUND");
            }
        }

        return ValidationResult.Success;
    }
}
