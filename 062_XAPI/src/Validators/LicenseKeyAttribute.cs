/*
 * Validates a license key made of four groups of four letters or digits joined by hyphens, with
 * surrounding whitespace allowed.
 */
using System.Text.RegularExpressions;
using System.ComponentModel.DataAnnotations;

namespace XAPI.Validators;

public partial class LicenseKeyAttribute : ValidationAttribute
{

    [GeneratedRegex(@"^\s*([A-Za-z0-9]){4}-([A-Za-z0-9]){4}-([A-Za-z0-9]){4}-([A-Za-z0-9]){4}\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ValidLicenseKey();

    public LicenseKeyAttribute()
    {
        ErrorMessage = "WARNINGS.XAPI.INVALID";
    }

    public override bool IsValid(object? value)
    {
        // Only strings are matched, so null and other types pass. An empty string fails because
        // the pattern needs all sixteen characters; AB12-CD34-EF56-GH78 passes.
        if (value is string licenseKey && !ValidLicenseKey().IsMatch(licenseKey))
        {
            return false;
        }

        return true;
    }
}
