/*
 * Every entry of a codec list must name a codec the phone system knows (its Codec list, by name or
 * RFC name, ignoring case). Null and non-array values pass.
 */
using System.ComponentModel.DataAnnotations;
using SOLLAVEX.Configuration;

namespace XAPI.Validators;

public sealed class CodecsAttribute : ValidationAttribute
{
    public CodecsAttribute() => ErrorMessage = "WARNINGS.XAPI.INVALID";

    protected override ValidationResult IsValid(object value, ValidationContext validationContext)
    {
        if (value is not string[] codecs)
            return ValidationResult.Success;
        var phoneSystem = validationContext.GetService(typeof(IPhoneSystem)) as IPhoneSystem;
        var known = phoneSystem?.GetAll<Codec>()
            .SelectMany(c => new[] { c.Name, c.RFCName })
            .Where(n => n != null)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return codecs.All(c => c != null && (known == null || known.Contains(c)))
            ? ValidationResult.Success
            : new ValidationResult(ErrorMessage);
    }
}
