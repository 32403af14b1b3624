/*
 * A host with an optional port; refused with the shared invalid message key.
 */
using System.ComponentModel.DataAnnotations;

namespace XAPI.Validators;

internal sealed class UriWithPortAttribute : ValidationAttribute
{
    public UriWithPortAttribute()
    {
        ErrorMessage = "WARNINGS.XAPI.INVALID";
    }

    /// <summary>A host name or address with an optional port (sip.example.com:5060); empty passes.</summary>
    public override bool IsValid(object? value) =>
        value is not string { Length: > 0 } str
        || Uri.TryCreate("sip://" + str, UriKind.Absolute, out var uri) && uri.Host.Length > 0 && uri.PathAndQuery == "/" && uri.UserInfo.Length == 0;
}
