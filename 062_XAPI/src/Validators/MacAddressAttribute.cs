/*
 * Validates a MAC address written as exactly twelve hex digits, with no separators.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace XAPI.Validators;

/// <summary>
/// A <see cref="ValidationAttribute"/> that checks if a string is a valid MAC address
/// </summary>
public sealed partial class MacAddressAttribute : RegularExpressionAttribute
{
    private const string MacPattern = "^[0-9A-Fa-f]{12}$";
    /// <summary>
    /// The attribute uses this optional pattern, so an empty string passes. MacRegex uses the
    /// strict pattern, which rejects an empty string.
    /// </summary>
    private const string MacPatternOptional = "^([0-9A-Fa-f]{12})?$";

    [GeneratedRegex(MacPattern, RegexOptions.Compiled)]
    public static partial Regex MacRegex();

    public MacAddressAttribute() : base(MacPatternOptional)
    {
        this.ErrorMessage = "WARNINGS.XAPI.INVALID";
    }
}
