/*
 * Tells shared mailboxes apart from ordinary directory users.
 */
using Microsoft.Graph.Models;

namespace Integration.Microsoft365.Extensions;

public static class UserExtensions
{
    /// <summary>
    /// Microsoft Shared Mailboxes have no GivenName or Surname
    /// </summary>
    public static bool IsSharedMailbox(this User user)
    {
        // Only null names qualify; an empty-string GivenName or Surname makes the user an ordinary
        // one.
        return user.GivenName == null && user.Surname == null && !string.IsNullOrEmpty(user.Mail);
    }
}
