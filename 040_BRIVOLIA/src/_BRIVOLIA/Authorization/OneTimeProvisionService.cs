/*
 * Issues single-use secrets that expire after one hour and map back to a username, plus a helper
 * that turns a secret into a relative link. Two dictionaries index the same OneTimeSecret objects
 * in both directions and are always changed together under one lock. Expired entries are purged at
 * the start of every generate or lookup call.
 */
using GenericUtilsNet;
using System.Diagnostics.CodeAnalysis;

namespace _BRIVOLIA.Authorization;

/// <summary>
/// Equality and hashing use only Secret and ignore case and Expire, so a probe holding just the
/// secret string finds the stored entry.
/// </summary>
internal class OneTimeSecret
{
    public required string Secret { get; init; }
    public DateTimeOffset Expire { get; init; }
    public override bool Equals(object? obj)
    {
        var peerSecret = obj as OneTimeSecret;
        if (peerSecret == null)
        {
            return false;
        }
        return Secret.Equals(peerSecret?.Secret, StringComparison.OrdinalIgnoreCase);
    }

    public override int GetHashCode()
    {
        return Secret.GetHashCode(StringComparison.OrdinalIgnoreCase);
    }
}

class OneTimeProvisionService(TimeProvider timeProvider) : IOneTimeProvisionService
{
	private readonly Dictionary<string, OneTimeSecret> _usernameToSecret = [];
	private readonly Dictionary<OneTimeSecret, string> _secretToUserName = [];

	private void Cleanup()
	{
		var now = timeProvider.GetUtcNow();
		foreach (var entry in _usernameToSecret.Where(entry => entry.Value.Expire <= now).ToList())
		{
			_usernameToSecret.Remove(entry.Key);
			_secretToUserName.Remove(entry.Value);
		}
	}

	public string GenerateUserSecret(string userName)
	{
		if (string.IsNullOrEmpty(userName))
		{
			throw new ArgumentNullException(nameof(userName));
		}

		lock (_usernameToSecret)
		{
			// The secret is generated from upper- and lower-case letters and is 32 characters
			// long.
			Cleanup();

			var secretValue = PasswordGenerator.GenerateRandomPassword(32, 32, PasswordGenerationOptions.LowerCase | PasswordGenerationOptions.UpperCase);
			// A new secret drops the user's previous one from both maps, so each user holds at
			// most one valid secret.
			if (_usernameToSecret.Remove(userName, out var prevSecret))
			{
				_secretToUserName.Remove(prevSecret);
			}
			var secret = new OneTimeSecret { Secret = secretValue, Expire = timeProvider.GetUtcNow().AddHours(1) };
			_usernameToSecret[userName] = secret;
			_secretToUserName[secret] = userName;
			return secretValue;
		}
	}

	public bool TryGetUsername(string secret, [NotNullWhen(true)] out string? userName)
	{
		lock (_usernameToSecret)
		{
			Cleanup();
			// Remove both finds and consumes the secret, so a second lookup with the same secret
			// fails.
			if (_secretToUserName.Remove(new OneTimeSecret { Secret = secret }, out userName))
			{
				_usernameToSecret.Remove(userName);
				return true;
			}
			return false;
		}
	}
}

public static class OneTimeProvisionServiceExtensions
{
	/// <summary>
	/// For a secret S the result is "/p1/S", or "p1/S" when leadingSlash is false.
	/// </summary>
	public static string GenerateUserSecretLink(this IOneTimeProvisionService oneTimeProvisionService, string userName, bool leadingSlash = true)
	{
		var link = "p1/" + oneTimeProvisionService.GenerateUserSecret(userName);
		if (leadingSlash)
		{
			link = "/" + link;
		}
		return link;
	}
}
