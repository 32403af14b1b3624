/*
 * Holds two-factor setup data for an account: a manual-entry key and a QR image URL, settable only
 * inside its assembly.
 */
namespace Google.Authenticator;

public class SetupCode
{
    public SetupCode(string account, string manualEntryKey, string qrCodeSetupImageUrl)
    {
        Account = account;
        ManualEntryKey = manualEntryKey;
        QrCodeSetupImageUrl = qrCodeSetupImageUrl;
    }

    public string Account { get; internal set; }
    public string ManualEntryKey { get; internal set; }
    public string QrCodeSetupImageUrl { get; internal set; }
}
