/*
 * A DNS host name (Uri.CheckHostName gives Dns); null, the empty string and non-string values pass.
 */
using System.ComponentModel.DataAnnotations;

namespace XAPI.Validators;

public sealed class DomainNameAttribute : ValidationAttribute
{
    public DomainNameAttribute() => ErrorMessage = "WARNINGS.XAPI.INVALID";

    public override bool IsValid(object value)
        => value is not string str || str == "" || Uri.CheckHostName(str) == UriHostNameType.Dns;
}
