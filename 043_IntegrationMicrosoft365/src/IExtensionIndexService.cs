/*
 * Finds a user's phone extension from their directory identifiers.
 */
using SOLLAVEX.Configuration;
namespace Integration.Microsoft365;

public interface IExtensionIndexService
{
    Extension? GetMatchedExtension(string userId, string userPrincipalName, string userMail);
}
