/*
 * Mirrors a user's personal contacts into the extension's phonebook. SyncAsync loads the existing
 * entries, treats those that came from the workspace as deletion candidates keyed by Tag, and
 * walks the contact stream. A contact whose ResourceName matches a Tag updates that entry, any
 * other contact creates a new entry, and matched entries are taken off the delete list. Changed
 * and new entries are saved in one batch, then the remaining candidates are deleted in another.
 * PhoneBookUtils maps a Person's fields onto entry slots and reports whether anything changed.
 */
using Google.Apis.PeopleService.v1.Data;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;
using PhoneNumber = Google.Apis.PeopleService.v1.Data.PhoneNumber;

namespace Integration.Google.Workspace.UserSync;

internal static class SyncPersonalContacts
{
    public static async Task SyncAsync(
        Extension extension,
        IAsyncEnumerable<Person> personalContacts,
        ILogger logger)
    {
        // Declared outside the try so the finally block can dispose every entry created during the
        // run, even after a failure.
        var newEntries = new List<PhoneBookEntry>();
        try
        {
            var entriesToUpdate = new List<PhoneBookEntry>();
            using var phoneBookEntries = extension.GetPhoneBookEntries().GetDisposer();

            // Starts with every workspace-originated entry. Each matching contact removes its
            // entry, so whatever remains at the end is absent from the contact stream.
            var entriesToDelete = phoneBookEntries.Where(x => x.IsGoogleWorkspaceEntry()).ToList();

            var exitingContacts = entriesToDelete.ToIgnoreNonUniqueDictionary(x => x.Tag);

            await foreach (var contact in personalContacts)
            {
                // in case of matching found - do not delete it, otherwise delete
                var item = entriesToDelete.FirstOrDefault(x => x.Tag == contact.ResourceName);
                // Only the first entry with this Tag is removed, so any further entry carrying the
                // same Tag stays in the delete list.
                if (item is not null)
                {
                    entriesToDelete.Remove(item);
                }

                // An existing entry is queued for saving only when Sync reports a change.
                if (exitingContacts.TryGetValue(contact.ResourceName, out var entry))
                {
                    if (entry.Sync(contact))
                    {
                        entriesToUpdate.Add(entry);
                    }
                }
                else
                {
                    var newEntry = extension.CreatePhoneBookEntry();
                    newEntries.Add(newEntry);

                    newEntry.Sync(contact);
                }
            }

            // New entries are always saved. Saving and deleting happen only after the whole stream
            // has been read, so an error while reading it leaves the phonebook unchanged.
            entriesToUpdate.AddRange(newEntries);
            if (entriesToUpdate.Count > 0)
            {
                // The returned object is disposed straight away; the using block has no body.
                using (CollectionTransactionsHelper.OMSave(entriesToUpdate, "Update contacts during Google Workspace synchronization"))
                {
                    // dispose happens here
                }
            }

            if (entriesToDelete.Count > 0)
            {
                using (CollectionTransactionsHelper.OMDelete(entriesToDelete, "Delete contacts during Google Workspace synchronization"))
                {
                    // dispose happens here
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged with the extension's email and is not rethrown.
            logger.LogError(ex, "Error synchronize personal contacts of {Email}", extension.EmailAddress);

        }
        finally
        {
            foreach (var phoneBookEntry in newEntries)
            {
                phoneBookEntry.Dispose();
            }
        }
    }
}

/// <summary>
/// Slot mapping: mobile phones go to PhoneNumber and AddressNumberOrData0, the home phone to 1, the
/// title to 2, work phones to 3 and 4, the email to 5 and the department to 8.
/// </summary>
file static class PhoneBookUtils
{
    /// <summary>
    /// Each field is assigned only when its value differs, and the result is true if any assignment
    /// happened. Missing source data writes empty strings, which clears stale values.
    /// </summary>
    public static bool Sync(this PhoneBookEntry dest, Person person)
    {
        var updated = false;

        // Names come from the first Names item; a missing list or a missing part gives an empty
        // string.
        var firstName = person.Names?[0]?.GivenName ?? string.Empty;
        if (dest.FirstName != firstName)
        {
            updated = true;
            dest.FirstName = firstName;
        }

        var lastName = person.Names?[0]?.FamilyName ?? string.Empty;
        if (dest.LastName != lastName)
        {
            updated = true;
            dest.LastName = lastName;
        }

        if (person.PhoneNumbers is not null)
        {
            var homePhone = person.GetPhones("home").FirstOrDefault()?.Value ?? string.Empty;
            updated |= dest.SetHomeAddressField(homePhone);

            // Untyped numbers count as mobile. Example: [untyped '111', home '222', Mobile '333']
            // gives mobiles '111' then '333' and home phone '222'.
            var mobilePhones = person.GetMobilePhones();
            if (mobilePhones.Count > 0)
            {
                if (dest.PhoneNumber != mobilePhones[0].Value)
                {
                    updated = true;
                    dest.PhoneNumber = mobilePhones[0].Value;
                }

                // The second mobile slot is written empty when there are fewer than two mobile
                // numbers.
                var secondMobile = mobilePhones.Count > 1 ? mobilePhones[1].Value : string.Empty;
                if (dest.AddressNumberOrData0 != secondMobile)
                {
                    updated = true;
                    dest.AddressNumberOrData0 = secondMobile;
                }
            }
            else
            {
                updated |= dest.CleanMobilePhones();
            }

            var businessPhones = person.GetPhones("work");
            if (businessPhones.Count > 0)
            {
                if (dest.AddressNumberOrData3 != businessPhones[0].Value)
                {
                    updated = true;
                    dest.AddressNumberOrData3 = businessPhones[0].Value;
                }

                var secondBusiness = businessPhones.Count > 1 ? businessPhones[1].Value : string.Empty;
                if (dest.AddressNumberOrData4 != secondBusiness)
                {
                    updated = true;
                    dest.AddressNumberOrData4 = secondBusiness;
                }
            }
            else
            {
                updated |= dest.CleanBusinessPhones();
            }
        }
        else
        {
            updated |= dest.SetHomeAddressField(string.Empty);
            updated |= dest.CleanMobilePhones();
            updated |= dest.CleanBusinessPhones();
        }

        if (person.EmailAddresses is not null)
        {
            // Priority: the primary domain-profile address, then the first home address, then the
            // first work address. If none is found, the field is written empty.
            var email = person.GetWorkspaceEmail() ?? person.GetEmail("home") ?? person.GetEmail("work");
            if (email is not null)
            {
                updated |= dest.SetEmailField(email.Value);
            }
            else
            {
                updated |= dest.SetEmailField(string.Empty);
            }
        }
        else
        {
            updated |= dest.SetEmailField(string.Empty);
        }

        if (person.Organizations is not null)
        {
            // Prefers the first organization whose department, title and name are all non-blank;
            // if none qualifies, the first organization is used. Example: [A with a name only, B
            // complete] picks B. With two complete organizations the first of them is used.
            var org = person.Organizations.Where(x => !string.IsNullOrWhiteSpace(x.Department))
                          .Where(x => !string.IsNullOrWhiteSpace(x.Title))
                          .Where(x => !string.IsNullOrWhiteSpace(x.Name))
                          .FirstOrDefault()
                      ?? person.Organizations.First();
            updated |= dest.SetCompanyNameField(org.Name ?? string.Empty);
            updated |= dest.SetDepartmentField(org.Department ?? string.Empty);
            updated |= dest.SetTitleField(org.Title ?? string.Empty);
        }
        else
        {
            updated |= dest.SetCompanyNameField(string.Empty);
            updated |= dest.SetDepartmentField(string.Empty);
            updated |= dest.SetTitleField(string.Empty);
        }

        // Tag holds the contact's ResourceName, which SyncAsync uses to find this entry on later
        // runs.
        if (dest.Tag != person.ResourceName)
        {
            updated = true;
            dest.Tag = person.ResourceName;
        }

        if (person.Photos is not null)
        {
            // A Default__ of null or false both count as a real photo; with no such photo the
            // image is cleared.
            var photo = person.Photos.FirstOrDefault(x => x.Default__ is not true);
            updated |= dest.SetContactImageField(photo?.Url ?? string.Empty);
        }
        else
        {
            updated |= dest.SetContactImageField(string.Empty);
        }

        return updated;
    }

    private static List<PhoneNumber> GetMobilePhones(this Person person)
    {
        return person.PhoneNumbers
            .Where(x => x.Type is null
                || x.Type.Equals("mobile", StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private static List<PhoneNumber> GetPhones(this Person person, string phoneType)
    {
        // Untyped numbers never match here, unlike in GetMobilePhones.
        return person.PhoneNumbers
            .Where(x => x.Type is not null)
            .Where(x => x.Type.Equals(phoneType, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private static EmailAddress? GetEmail(this Person person, string emailType)
    {
        return person.EmailAddresses
            .Where(x => x.Type is not null)
            .Where(x => x.Type.Equals(emailType, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
    }

    private static EmailAddress? GetWorkspaceEmail(this Person person)
    {
        // Only an address that is source-primary and comes from a DOMAIN_PROFILE source qualifies.
        return person.EmailAddresses.Where(
            x => x.Metadata.SourcePrimary.GetValueOrDefault()
                 && x.Metadata.Source.Type.Equals("DOMAIN_PROFILE", StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault();
    }

    private static bool SetEmailField(this PhoneBookEntry entry, string value)
    {
        if (entry.AddressNumberOrData5 == value)
        {
            return false;
        }

        entry.AddressNumberOrData5 = value;
        return true;
    }

    private static bool SetCompanyNameField(this PhoneBookEntry entry, string value)
    {
        if (entry.CompanyName == value)
        {
            return false;
        }

        entry.CompanyName = value;
        return true;
    }

    private static bool SetDepartmentField(this PhoneBookEntry entry, string value)
    {
        if (entry.AddressNumberOrData8 == value)
        {
            return false;
        }

        entry.AddressNumberOrData8 = value;
        return true;
    }

    private static bool SetTitleField(this PhoneBookEntry entry, string value)
    {
        if (entry.AddressNumberOrData2 == value)
        {
            return false;
        }

        entry.AddressNumberOrData2 = value;
        return true;
    }

    private static bool SetHomeAddressField(this PhoneBookEntry entry, string value)
    {
        if (entry.AddressNumberOrData1 == value)
        {
            return false;
        }

        entry.AddressNumberOrData1 = value;
        return true;
    }

    /// <summary>
    /// Clears both mobile slots together and returns true only if either slot held a value.
    /// </summary>
    private static bool CleanMobilePhones(this PhoneBookEntry entry)
    {
        if (string.IsNullOrEmpty(entry.PhoneNumber) && string.IsNullOrEmpty(entry.AddressNumberOrData0))
        {
            return false;
        }

        entry.PhoneNumber = entry.AddressNumberOrData0 = string.Empty;

        return true;
    }

    /// <summary>
    /// Same rule as CleanMobilePhones, applied to the two work-phone slots.
    /// </summary>
    private static bool CleanBusinessPhones(this PhoneBookEntry entry)
    {
        if (string.IsNullOrEmpty(entry.AddressNumberOrData3) && string.IsNullOrEmpty(entry.AddressNumberOrData4))
        {
            return false;
        }

        entry.AddressNumberOrData3 = entry.AddressNumberOrData4 = string.Empty;

        return true;
    }

    private static bool SetContactImageField(this PhoneBookEntry entry, string value)
    {
        if (entry.ContactImage == value)
        {
            return false;
        }

        entry.ContactImage = value;

        return true;
    }
}
