/*
 * Accepts null, empty or one of the listed meeting regions.
 */
using System.ComponentModel.DataAnnotations;

namespace XAPI.Validators;

public sealed class WebMeetingZoneAttribute : ValidationAttribute
{
    public static readonly string[] Zones = new string[9] { "Africa", "Asia", "Europe", "United Kingdom", "North America", "Russia", "South America", "Oceania", "United Arab Emirates" };

    protected override ValidationResult? IsValid(object value, ValidationContext validationContext)
    {
        string text = value as string;
        // Contains uses exact, case-sensitive matching, so "europe" fails where "Europe" passes.
        if (text != null && !string.IsNullOrEmpty(text) && !Zones.Contains(text))
        {
            return new ValidationResult("WARNINGS.XAPI.INVALID");
        }

        return ValidationResult.Success!;
    }
}
