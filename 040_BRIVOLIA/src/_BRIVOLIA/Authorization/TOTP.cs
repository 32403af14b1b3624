/*
 * Two-factor enrolment: makes a new secret for the extension, keeps it in the extension's
 * USER_SECRET_2FA property (which the login checks codes against) and returns what the user
 * types or scans into an authenticator app: the secret's bytes in Base32 and an otpauth link.
 */
using System.Security.Cryptography;
using System.Text;
using _BRIVOLIA.Authorization.Extensions;
using ExtensionUtils;
using OtpNet;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.Authorization;

using Extension = SOLLAVEX.Configuration.Extension;

public static class TOTP
{
    public const string SecretProperty = "USER_SECRET_2FA";

    public static XTwoFactorAuth Generate2FACode(IPhoneSystem phoneSystem, Extension ext)
    {
        var secret = RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", 20);
        ext.SetProperty(SecretProperty, secret);
        ext.Save();

        var key = Base32Encoding.ToString(Encoding.UTF8.GetBytes(secret)).TrimEnd('=');
        var issuer = phoneSystem.GetPbxExternalHost();
        var account = ext.Number;
        return new XTwoFactorAuth
        {
            Account = account,
            ManualEntryKey = key,
            QrCodeSetupUri = $"otpauth://totp/{Uri.EscapeDataString(issuer + ":" + account)}?secret={key}&issuer={Uri.EscapeDataString(issuer)}",
        };
    }
}
