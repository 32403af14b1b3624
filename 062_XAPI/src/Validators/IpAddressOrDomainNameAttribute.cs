/*
 * Accepts a string that Uri.CheckHostName recognises as a host, either a DNS name or an IPv4 or
 * IPv6 address. Null, non-string and empty values pass.
 */
using System.ComponentModel.DataAnnotations;

namespace XAPI.Validators;

/// <summary>
/// <see cref="ValidationAttribute"/> for IpAddress or Domain Name.
/// </summary>
public sealed class IpAddressOrDomainNameAttribute : ValidationAttribute
{
    public IpAddressOrDomainNameAttribute() => ErrorMessage = "WARNINGS.XAPI.INVALID";

    /// <inheritdoc/>
    public override bool IsValid(object? value)
    {
        if (value is string str and not "")
        {
            var res = Uri.CheckHostName(str);
            // CheckHostName returns Unknown for text that cannot be a host name, such as text
            // containing a space.
            if (res != UriHostNameType.Unknown)
            {
                return true;
            }
            return false;
        }
        return true;
    }
}
