/*
 * Two-factor set-up data handed to a user who has to enrol: the account label, the key to type
 * into an authenticator app (Base32) and the otpauth link a QR code is made from.
 */
namespace _BRIVOLIA.Authorization.Extensions;

public class XTwoFactorAuth
{
    public string Account { get; set; }
    public string ManualEntryKey { get; set; }
    public string QrCodeSetupUri { get; set; }
}
