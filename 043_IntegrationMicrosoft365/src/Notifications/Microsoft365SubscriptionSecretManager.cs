/*
 * Produces and checks the client-state value attached to each subscription: a SHA-256 hex digest
 * of a system-wide secret followed by the lowercased UPN. The secret is kept as a phone-system
 * parameter. If that parameter is empty when the constructor runs, it is filled with a new
 * 128-character alphanumeric value.
 */
#region

using GenericUtilsNet;
using System.Security.Cryptography;
using System.Text;
using SOLLAVEX.Configuration;

#endregion

namespace Integration.Microsoft365.Notifications;

internal class Microsoft365SubscriptionSecretManager : IMicrosoft365SubscriptionSecretManager
{
    private const string Microsoft365NotificationSecretParameter = "OFFICE365_NOTIFICATION_SECRET";
    private readonly IPhoneSystem phoneSystem;

    public Microsoft365SubscriptionSecretManager(IPhoneSystem phoneSystem)
    {
        if (string.IsNullOrEmpty(phoneSystem.GetParameterValue(Microsoft365NotificationSecretParameter)))
            phoneSystem.SetParameter(Microsoft365NotificationSecretParameter, PasswordGenerator.GenerateRandomPassword(128, 128, PasswordGenerationOptions.Alphanumeric));
        this.phoneSystem = phoneSystem;
    }

    public bool IsValidSecret(string upn, string? clientState)
    {
        if (string.IsNullOrEmpty(clientState))
        {
            return false;
        }
        try
        {
            return this.GetClientHash(upn) == clientState;
        }
        catch
        {
            // Any exception while recomputing the hash is reported as an invalid secret.
            return false;
        }
    }

    public string GetClientHash(string upn)
    {
        var secret = phoneSystem.GetParameterValue(Microsoft365NotificationSecretParameter);
        var sb = new StringBuilder();

        // Lowercasing makes the result independent of UPN case. The output is always 64 lowercase
        // hex characters, two per byte of the 32-byte digest.
        foreach (var b in SHA256.HashData(Encoding.UTF8.GetBytes(secret + upn.ToLowerInvariant())))
        {
            sb.Append(b.ToString("x2"));
        }

        return sb.ToString();
    }
}
