/*
 * Checks a notification's client state against the secret derived for a UPN.
 */
using System.Security.Cryptography;

using Microsoft.Extensions.Hosting;

using SOLLAVEX.Configuration;
namespace Integration.Microsoft365.Notifications;

public interface IMicrosoft365SubscriptionSecretManager
{
    bool IsValidSecret(string upn, string clientState);
    string GetClientHash(string upn);
}
