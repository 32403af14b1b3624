/*
 * An IP address of one of this machine's network interfaces; null, the empty string and non-string
 * values pass.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.NetworkInformation;

namespace XAPI.Validators;

public sealed class LocalInterfaceAttribute : ValidationAttribute
{
    public LocalInterfaceAttribute() => ErrorMessage = "WARNINGS.XAPI.INVALID";

    public override bool IsValid(object value)
        => value is not string str || str == ""
            || (IPAddress.TryParse(str, out var address)
                && NetworkInterface.GetAllNetworkInterfaces()
                    .SelectMany(i => i.GetIPProperties().UnicastAddresses)
                    .Any(a => a.Address.Equals(address)));
}
