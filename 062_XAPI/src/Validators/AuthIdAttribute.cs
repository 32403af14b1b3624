/*
 * A SIP authentication id: the user part of a SIP address, so letters, digits and the unreserved
 * marks - _ . ! ~ * ' ( ) only, without spaces, '@' or ':'. Null, the empty string and non-string
 * values pass (the length and presence are checked by other attributes).
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace XAPI.Validators;

public sealed partial class AuthIdAttribute : ValidationAttribute
{
    public AuthIdAttribute() => ErrorMessage = "WARNINGS.XAPI.INVALID";

    [GeneratedRegex(@"^[A-Za-z0-9\-_.!~*'()]*$")]
    private static partial Regex SipUser();

    public override bool IsValid(object value)
        => value is not string str || SipUser().IsMatch(str);
}
