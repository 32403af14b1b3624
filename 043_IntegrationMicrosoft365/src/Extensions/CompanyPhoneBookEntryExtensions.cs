/*
 * Builds and reads the Tag string that marks phonebook entries synced from a shared mailbox, in
 * the form id[mailbox]; as written by CreateSpecialSharedMailboxTag. The readers split the tag on
 * '['. The part before the first '[' is the id, and the text after it up to the next ']' is the
 * mailbox, lowercased. That mailbox is then compared with one address or a list of addresses.
 */
using System.Text;
using SOLLAVEX.Configuration;

namespace Integration.Microsoft365.Extensions;

public static class CompanyPhoneBookEntryExtensions
{
    /// <summary>
    /// Tests only that ';', '@', '[' and ']' each occur somewhere in the tag, not their order or
    /// position.
    /// </summary>
    public static bool IsMicrosoft365CompanyEntry(this PhoneBookEntry contact)
    {
        if (string.IsNullOrEmpty(contact.Tag))
        {
            return false;
        }

        if (!contact.Tag.Contains(';'))
        {
            return false;
        }

        if (!contact.Tag.Contains('@'))
        {
            return false;
        }

        if (!contact.Tag.Contains('['))
        {
            return false;
        }


        if (!contact.Tag.Contains(']'))
        {
            return false;
        }

        return true;
    }

    public static string GetMicrosoft365Identity(this PhoneBookEntry phoneBookEntrycontact)
    {
        if (string.IsNullOrEmpty(phoneBookEntrycontact.Tag))
        {
            return string.Empty;
        }

        if (!phoneBookEntrycontact.Tag.Contains('['))
        {
            return string.Empty;
        }

        // Everything before the first '[', so a tag of abc[box]; gives abc.
        return phoneBookEntrycontact.Tag.Split('[')[0];
    }

    public static string? GetMicrosoft365SharedMailbox(this PhoneBookEntry phoneBookEntrycontact)
    {
        if (string.IsNullOrEmpty(phoneBookEntrycontact.Tag))
        {
            return null;
        }

        if (!phoneBookEntrycontact.Tag.Contains('['))
        {
            return null;
        }

        var split = phoneBookEntrycontact.Tag.Split('[');
        var sharedMailboxEnd = split[1].IndexOf(']');

        // Text between the first '[' and the following ']', lowercased, so abc[Box]; gives box; a
        // tag with no ']' after the '[' gives null.
        return sharedMailboxEnd < 0 ? null : split[1][..sharedMailboxEnd].ToLowerInvariant();
    }

    public static bool IsMicrosoft365CompanyEntryOfSharedMailBox(this PhoneBookEntry contact, string email)
    {
        if (string.IsNullOrEmpty(email))
        {
            return false;
        }

        if (string.IsNullOrEmpty(contact.Tag))
        {
            return false;
        }

        if (!contact.Tag.Contains('['))
        {
            return false;
        }

        // An exact comparison that ignores case. The compared text runs from the first '[' to the
        // following ']'.
        var sharedMailboxStr = contact.Tag.Split('[')[1];
        var sharedMailboxEnd = sharedMailboxStr.IndexOf(']');

        if (sharedMailboxEnd >= 0 && string.Equals(sharedMailboxStr[..sharedMailboxEnd], email, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    public static bool IsMicrosoft365CompanyEntryOfSharedMailBoxes(this PhoneBookEntry contact, IList<string> emails)
    {
        if (string.IsNullOrEmpty(contact.Tag))
        {
            return false;
        }

        if (!contact.Tag.Contains('['))
        {
            return false;
        }

        var split = contact.Tag.Split('[');
        var sharedMailboxEnd = split[1].IndexOf(']');
        if (sharedMailboxEnd < 0)
        {
            return false;
        }

        var sharedMailbox = split[1][..sharedMailboxEnd].ToLowerInvariant();

        // An exact comparison that ignores case, as in the single-address overload.
        if (emails.Select(x => x.ToLowerInvariant()).Contains(sharedMailbox))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// For example, id 42 with mailbox Box yields 42[box];, which the readers above split back into
    /// 42 and box.
    /// </summary>
    public static string CreateSpecialSharedMailboxTag(string id, string sharedMailbox)
    {
        var special = new StringBuilder(id);
        special.Append('[');
        special.Append(sharedMailbox.ToLowerInvariant());
        special.Append(']');
        special.Append(';');
        return special.ToString();
    }
}
