// Stand-in for the two-factor authenticator library: checks a six-digit time-based code
// (RFC 6238, SHA-1, 30 s steps, one step either side) against the account's secret, whose UTF-8
// bytes are the shared key (the authenticator app gets them as Base32).
using System.Text;
using OtpNet;

namespace Google.Authenticator;

public class TwoFactorAuthenticator
{
    public bool ValidateTwoFactorPIN(string accountSecretKey, string twoFactorCodeFromClient)
    {
        if (string.IsNullOrEmpty(accountSecretKey) || string.IsNullOrEmpty(twoFactorCodeFromClient))
            return false;
        var totp = new Totp(Encoding.UTF8.GetBytes(accountSecretKey));
        return totp.VerifyTotp(twoFactorCodeFromClient.Trim(), out _, new VerificationWindow(1, 1));
    }
}
