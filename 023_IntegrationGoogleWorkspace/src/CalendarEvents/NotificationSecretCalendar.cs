/*
 * Issues and checks per-user webhook tokens. A token is the lowercase hex SHA-256 of the stored
 * secret parameter followed by the user id. Rotating the secret therefore invalidates every token
 * issued earlier.
 */
using System.Security.Cryptography;
using System.Text;
using GenericUtilsNet;
using SOLLAVEX.Configuration;

namespace Integration.Google.Workspace.CalendarEvents;

/// <summary>
/// Represents a notification secret provider.
/// </summary>
public static class NotificationSecretCalendar
{
    private const int SecretLength = 128;
    private const string NotificationSecretParameter = "GW_CALENDAR_NOTIFICATION_SECRET";

    internal static void RotateSecrets(IPhoneSystem ps)
    {
        // Generates a new 128-character secret from letters and digits.
        var notificationSecret = PasswordGenerator.GenerateRandomPassword(SecretLength, SecretLength, PasswordGenerationOptions.BothNumberAndCharacter);
        ps.SetParameter(NotificationSecretParameter, notificationSecret);
    }

    public static bool IsValidToken(IPhoneSystem ps, string userId, string token)
    {
        if (string.IsNullOrEmpty(token)) { return false; }

        try
        {
            // The token is recomputed and compared with an exact ordinal comparison. Any exception
            // while generating it makes the token count as invalid.
            return GenerateToken(ps, userId).Equals(token, StringComparison.Ordinal);
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal static string GenerateToken(IPhoneSystem ps, string userId)
    {
        string notificationSecret = ps.GetParameterValue(NotificationSecretParameter);
        var builder = new StringBuilder();

        var seedHash = SHA256.HashData(Encoding.UTF8.GetBytes(notificationSecret + userId));

        foreach (var b in seedHash)
        {
            // Each byte becomes two hex digits, so the 32-byte hash yields a 64-character token.
            builder.Append(b.ToString("x2"));
        }

        return builder.ToString();
    }
}
