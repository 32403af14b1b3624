/*
 * Checks a number on an API DN model three ways: against the format its DN kind needs, against the
 * system's emergency numbers and against existing DNs. The attribute reads the phone system and
 * the context bucket service from the validation context. It reports success if either service is
 * missing, the value is null or empty, or the object is not an XDN. The static IsValid applies
 * only the format rules, keyed by DNType, with no lookup of existing or emergency numbers.
 */
using ExtensionUtils;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using SOLLAVEX.Configuration;
using XAPI.Models;
using XAPI.Services;

namespace XAPI.Validators;

internal sealed partial class UniqueDNNumberAttribute : ValidationAttribute
{
    /// <summary>
    /// Lowercase letters, digits and '*', 1 to 15 characters; used for call flow apps and service
    /// principals.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9*]{1,15}$", RegexOptions.Compiled)]
    public static partial Regex CFD();

    [GeneratedRegex(@"^SP[0-9]+$", RegexOptions.Compiled)]
    private static partial Regex Parking();

    [GeneratedRegex(@"^[0-9]+$", RegexOptions.Compiled)]
    private static partial Regex Digits();

    /// <summary>
    /// "HD" followed by exactly five digits; accepted as a user number even when its length differs
    /// from GetENL().
    /// </summary>
    [GeneratedRegex(@"^HD[0-9]{5}$", RegexOptions.Compiled)]
    public static partial Regex Hotdesking();

    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value is string number && !string.IsNullOrEmpty(number) && validationContext.ObjectInstance is XDN xdn)
        {
            if (validationContext.GetService(typeof(IPhoneSystem)) is IPhoneSystem phoneSystem)
            {
                if (validationContext.GetService(typeof(IContextBucketService)) is IContextBucketService contextBucketService)
                {
                    if (xdn is XQueue || xdn is XReceptionist || xdn is XUser || xdn is XRingGroup)
                    {
                        // Fails unless the number is all digits with exactly GetENL() characters,
                        // or the model is an XUser and the number matches Hotdesking. With
                        // GetENL() = 3, "101" passes, "1010" fails, and "HD12345" passes only for
                        // a user.
                        if ((number.Length != phoneSystem.GetENL() || !Digits().IsMatch(number)) && (!(xdn is XUser) || !Hotdesking().IsMatch(number)))
                        {
                            return new ValidationResult("WARNINGS.XAPI.INVALID");
                        }

                        if (phoneSystem.GetEmergencyNumbers().Contains(number))
                        {
                            return new ValidationResult("WARNINGS.XAPI.ALREADY_IN_USE");
                        }
                    }

                    if (xdn is XTrunk && !Digits().IsMatch(number))
                    {
                        return new ValidationResult("WARNINGS.XAPI.INVALID");
                    }

                    if (xdn is XParking && !Parking().IsMatch(number))
                    {
                        return new ValidationResult("WARNINGS.XAPI.INVALID");
                    }

                    if ((xdn is XCallFlowApp || xdn is XServicePrincipal) && !CFD().IsMatch(number))
                    {
                        return new ValidationResult("WARNINGS.XAPI.INVALID");
                    }

                    using DN existingDn = phoneSystem.GetDNByNumber(number);
                    // An existing DN with this number blocks the value unless its ID matches the
                    // context bucket's model, the DN being edited; when that model is not a DN,
                    // any existing DN blocks it.
                    if (existingDn != null && (contextBucketService.Model is not DN modelDn || existingDn.ID != modelDn.ID))
                    {
                        return new ValidationResult("WARNINGS.XAPI.ALREADY_IN_USE");
                    }

                    if ((xdn is XCallFlowApp || xdn is XServicePrincipal) && phoneSystem.GetEmergencyNumbers().Contains(number))
                    {
                        return new ValidationResult("WARNINGS.XAPI.ALREADY_IN_USE");
                    }
                }
            }
        }

        return ValidationResult.Success!;
    }

    public static bool IsValid(string? dn, DNType type, IPhoneSystem phoneSystem)
    {
        if ((type == DNType.Extension || type == DNType.Queue || type == DNType.Receptionist || type == DNType.SimpleUser || type == DNType.RingGroup) && (dn.Length != phoneSystem.GetENL() || !Digits().IsMatch(dn)) && (type != DNType.SimpleUser || !Hotdesking().IsMatch(dn)))
        {
            return false;
        }

        if (type == DNType.Line && !Digits().IsMatch(dn))
        {
            return false;
        }

        if (type == DNType.ParkExtension && !Parking().IsMatch(dn))
        {
            return false;
        }

        return true;
    }
}
