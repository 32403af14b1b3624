/*
 * Mirrors a Graph contact list into one extension's personal phone book, touching only entries
 * marked as Microsoft 365 entries. An entry is paired with a contact when the entry's Tag equals
 * the contact's Id. Unmatched entries are deleted, matched entries are updated, and contacts
 * without an entry get a new one. The changes are then saved in one batch and deleted in another.
 * DeleteContacts removes every Microsoft 365 entry of an extension.
 */
using GenericUtilsNet;
using ExtensionUtils;
using Microsoft.Graph.Models;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;
using Extension = SOLLAVEX.Configuration.Extension;

namespace Integration.Microsoft365.Synchronization;

public static class Microsoft365SyncPersonalContacts
{
    /// <summary>
    ///     Synchronizes the given office365PhoneBook with the structure on each PBX extensions Phone Book tab
    /// </summary>
    public static void SynchronizePersonalContacts(
        ILogger logger,
        Extension extension,
        List<Contact> office365PhoneBook)
    {
        logger.LogTrace("About to synchronize personal contacts of {EmailAddress}", extension.EmailAddress);

        var newContactsToCreate = new List<PhoneBookEntry>();
        try
        {
            // Holds both changed existing entries and newly filled entries, so a single save call
            // covers updates and creations.
            var contactsToSaveBackToPBX = new List<PhoneBookEntry>();
            var contactsToDeleteFromPBX = new List<PhoneBookEntry>();
            var updatedContacts = 0;
            var deletedContacts = 0;
            var createdContacts = 0;

            // The disposer releases every fetched entry when the block ends, so the entries in the
            // lists below are used only inside it.
            using (var allEntries = extension.GetPhoneBookEntries().GetDisposer())
            {
                var m365Entries = allEntries.Where(x => x.IsMicrosoft365Entry()).ToArray();
                var phoneBookIds = office365PhoneBook.ToIgnoreNonUniqueDictionary(x => x.Id);
                // Example: with entry tags {a, b} and contact Ids {b, c}, a is deleted, b is
                // updated if it changed, and c is created.
                foreach (var contact in m365Entries)
                    if (!phoneBookIds.ContainsKey(contact.Tag))
                    {
                        deletedContacts += 1;
                        contactsToDeleteFromPBX.Add(contact);
                    }

                var existedPhoneBooks = m365Entries.ToIgnoreNonUniqueDictionary(x => x.Tag);


                // Upserting new contacts
                foreach (var contact in office365PhoneBook)
                    if (existedPhoneBooks.TryGetValue(contact.Id!, out var m365Phone))
                    {
                        // A null result means the entry is left out of the save.
                        var upsertedContact = m365Phone.UpdateContact(contact);

                        if (upsertedContact != null)
                        {
                            updatedContacts += 1;
                            contactsToSaveBackToPBX.Add(upsertedContact);
                        }
                    }
                    else
                    {
                        var pbe = extension.CreatePhoneBookEntry();
                        // Counted as created even when UpdateContact returns null.
                        createdContacts += 1;

                        try
                        {
                            var upsertedContact = pbe.UpdateContact(contact);

                            if (upsertedContact != null)
                                contactsToSaveBackToPBX.Add(upsertedContact);
                        }
                        catch
                        {
                            // The new entry is released before the exception moves on to the outer
                            // catch, which logs it.
                            pbe.Dispose();
                            
                            throw;
                        }

                        newContactsToCreate.Add(pbe);
                    }

                if (updatedContacts + createdContacts > 0)
                {
                    // The call does the work; the using only disposes the object it returns, right
                    // away.
                    using (CollectionTransactionsHelper.OMSave(contactsToSaveBackToPBX,
                               "Update contacts during Microsoft 365 synchronization"))
                    {
                    }
                }

                if (deletedContacts > 0)
                {
                    using (CollectionTransactionsHelper.OMDelete(contactsToDeleteFromPBX,
                               "Delete contacts during Microsoft 365 synchronization"))
                    {
                    }
                }
            }

            logger.LogTrace(
                "PBX personal contacts synchronization info for {EmailAddress}, created {Created}, updated {Updated}, deleted {Deleted}",
                extension.EmailAddress, createdContacts, updatedContacts, deletedContacts);

        }
        catch (Exception e)
        {
            // Errors are logged per extension and not rethrown, so a caller looping over
            // extensions can go on.
            logger.LogError("Error synchronize personal contacts of {EmailAddress}: {Message}", extension.EmailAddress,
                e.Message);
        }
        finally
        {
            // New entries are released after both batch calls have finished, or after a failure.
            foreach (var pb in newContactsToCreate)
                pb.Dispose();
        }
    }

    public static void DeleteContacts(
        ILogger logger,
        Extension extension
    )
    {
        logger.LogTrace("About to cleanup personal Microsoft365 contacts of {Number}", extension.Number);
        // The predicate limits the disposer to Microsoft 365 entries, and only those are deleted.
        using var m = extension.GetPhoneBookEntries().GetDisposer(phone => phone.IsMicrosoft365Entry());
        
        if (m.Length > 0)
            CollectionTransactionsHelper.OMDelete(m).Dispose();
    }
}
