/*
 * Stores only SHA-256 hex hashes of notification secrets as phone-system parameters, keeping a
 * current and a previous hash so tokens from both pass during rotation.
 */
using System.Security.Cryptography;
using System.Text;


using GenericUtilsNet;

using SOLLAVEX.Configuration;

namespace Integration.Google.Workspace.DirectorySync;

public static class NotificationSecretDirectory
{
	private const string NotificationSecretParameter = "GW_NOTIFICATION_SECRET";
	private const string OldNotificationSecretParameter = "GW_OLD_NOTIFICATION_SECRET";
	private const int SecretLength = 128;

	public static async Task RotateSecretsAsync(IPhoneSystem ps, TimeSpan overlapDuration,
		Func<string, Task> onNewSecretHandler, CancellationToken cancellationToken)
	{
		// The current hash becomes the previous one before the new hash is stored, and the new
		// hash is stored before the handler subscribes, so notifications on new channels validate
		// at once.
		var oldSecretHash = ps.GetParameterValue(NotificationSecretParameter);
		ps.SetParameter(OldNotificationSecretParameter, oldSecretHash);

		var newSecret = PasswordGenerator.GenerateRandomPassword(
			minimumLengthPass: SecretLength,
			maximumLengthPass: SecretLength,
			options: PasswordGenerationOptions.UseChars);

		ps.SetParameter(NotificationSecretParameter, CalculateHash(newSecret));

		await onNewSecretHandler(newSecret);

		// With no earlier secret there is nothing to expire; otherwise the previous hash is
		// deleted after the overlap, even if the wait is canceled.
		if (string.IsNullOrWhiteSpace(oldSecretHash))
			return;

		try
		{
			await Task.Delay(overlapDuration, cancellationToken);
		}
		finally
		{
			ps.DeleteParameter(OldNotificationSecretParameter);
		}
	}

	internal static void DeleteSecrets(IPhoneSystem ps)
	{
		ps.DeleteParameter(NotificationSecretParameter);
		ps.DeleteParameter(OldNotificationSecretParameter);
	}

	public static bool IsValidToken(IPhoneSystem ps, string? token)
	{
		// Rejects tokens that are not exactly 128 characters before hashing, and any exception
		// while checking counts as invalid.
		if (string.IsNullOrEmpty(token) || token.Length != SecretLength)
			return false;
		try
		{
			var notificationSecret = CalculateHash(token);

			if (notificationSecret.Equals(
					ps.GetParameterValue(NotificationSecretParameter),
					StringComparison.Ordinal))
			{
				return true;
			}

			var oldSecretHash = ps.GetParameterValue(OldNotificationSecretParameter);
			return notificationSecret.Equals(oldSecretHash, StringComparison.Ordinal);
		}
		catch
		{
			return false;
		}
	}

	private static string CalculateHash(string str)
	{
		StringBuilder sb = new StringBuilder();

		foreach (byte b in SHA256.HashData(Encoding.UTF8.GetBytes(str)))
		{
			sb.Append(b.ToString("x2"));
		}

		return sb.ToString();
	}
}
