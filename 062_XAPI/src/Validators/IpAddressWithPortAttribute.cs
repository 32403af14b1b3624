/*
 * Passes non-string and empty values. Other strings must parse through IPEndPoint.TryParse as an
 * address with a port, and an IPv6 address needs brackets when a port follows it.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;

namespace XAPI.Validators;

/// <summary>
/// <see cref="ValidationAttribute"/> for IpAddress with port.
/// </summary>
public sealed class IpAddressWithPortAttribute : ValidationAttribute
{
    public IpAddressWithPortAttribute() => ErrorMessage = "WARNINGS.XAPI.INVALID";

    /// <inheritdoc/>
    public override bool IsValid(object? value)
    => value is not string str || str == "" || IPEndPoint.TryParse(str, out _);
}
