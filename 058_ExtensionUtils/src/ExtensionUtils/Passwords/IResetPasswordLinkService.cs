/*
 * Contract that builds local and external reset links for a user and maps a key back to a user; a
 * true result guarantees a non-null userName.
 */
using System.Diagnostics.CodeAnalysis;
using SOLLAVEX.Configuration;

namespace ExtensionUtils.Passwords;

public interface IResetPasswordLinkService
{
    bool TryGetUserNameFromKey(string key, [NotNullWhen(true)] out string? userName);

    (string LocalUrl, string ExternalUrl) GenerateLinks(string userName);

    (string FqdnUrl, string ExternalUrl) GetLocalExternalOrigins(Extension ext);
}
