/*
 * Turns a comma-separated address string into trimmed, non-blank entries with exact duplicates
 * removed, and wraps each one as a Graph Recipient; a null or empty string yields no entries.
 */
using Microsoft.Graph.Models;

namespace _BRIVOLIA.Mail;

public static class AddressListUtils
{
    public static IEnumerable<string> GetEmailAddresses(this string source)
    {
        if (string.IsNullOrEmpty(source))
        {
            return Array.Empty< string >();
        }

        return new HashSet< string >( source.Split(',', StringSplitOptions.RemoveEmptyEntries) ).Select(email => email.Trim())
          .Where(email => !string.IsNullOrEmpty(email) );
    }

    public static List< Recipient > ToRecipientList(this string source)
    {
        return source.GetEmailAddresses().Select(email => new Recipient { EmailAddress = new EmailAddress { Address = email } }).ToList();
    }
}
