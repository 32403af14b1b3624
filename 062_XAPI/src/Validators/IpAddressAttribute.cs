/*
 * Passes non-string values and the empty string. Any other string must parse with
 * IPAddress.TryParse, which accepts both IPv4 and IPv6 forms.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;

namespace XAPI.Validators;

/// <summary>
/// <see cref="ValidationAttribute"/> for IpAddress.
/// </summary>
internal sealed class IpAddressAttribute : ValidationAttribute
{
    public IpAddressAttribute() => ErrorMessage = "WARNINGS.XAPI.INVALID";

    /// <inheritdoc/>
    public override bool IsValid(object? value)
        => value is not string str || str == "" || IPAddress.TryParse(str, out _);
}
