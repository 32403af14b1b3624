/*
 * Writes PhoneEntry lists into the phone system's phonebooks, either the tenant-wide book or one
 * extension's book. Each public method deletes entries of its source that the incoming list lacks,
 * then updates matched entries or creates new ones, matching on Tag. UpdateContact is the single
 * place that copies fields onto a PhoneBookEntry. Both AddContact overloads reuse it on a freshly
 * created entry, so new and existing entries get the same field mapping.
 */
using System.Collections.Generic;
using System.Linq;
using GenericUtilsNet;
using SOLLAVEX.Configuration;

namespace Integration.Exchange.Contacts;

public static class PhonebookRepository
{
    /// <summary>
    /// Copies each field only when it differs and calls Save once at the end if anything changed;
    /// an entry whose values already match is not saved.
    /// </summary>
    private static void UpdateContact(string exchangeUrl, PhoneBookEntry contact, PhoneEntry exchangeContact)
    {
        var toSave = false;
        if (contact.FirstName != exchangeContact.Firstname)
        {
            toSave = true;
            contact.FirstName = exchangeContact.Firstname;
        }

        if (contact.LastName != exchangeContact.Lastname)
        {
            toSave = true;
            contact.LastName = exchangeContact.Lastname;
        }

        if (contact.PhoneNumber != exchangeContact.Phonenumber)
        {
            toSave = true;
            contact.PhoneNumber = exchangeContact.Phonenumber;
        }

        if (contact.CompanyName != exchangeContact.CompanyName)
        {
            toSave = true;
            contact.CompanyName = exchangeContact.CompanyName;
        }

        if (contact.Tag != exchangeContact.Tag)
        {
            toSave = true;
            contact.Tag = exchangeContact.Tag;
        }

        // The ten numbered data slots hold, in order: car phone, home, home 2, business, business
        // 2, email, other, business fax, home fax, pager. Keep this order stable, since existing
        // entries are compared slot by slot and a reshuffle would rewrite every entry.
        if (contact.AddressNumberOrData0 != exchangeContact.MobilePhone2)
        {
            toSave = true;
            contact.AddressNumberOrData0 = exchangeContact.MobilePhone2;
        }

        if (contact.AddressNumberOrData1 != exchangeContact.HomePhone)
        {
            toSave = true;
            contact.AddressNumberOrData1 = exchangeContact.HomePhone;
        }

        if (contact.AddressNumberOrData2 != exchangeContact.HomePhone2)
        {
            toSave = true;
            contact.AddressNumberOrData2 = exchangeContact.HomePhone2;
        }

        if (contact.AddressNumberOrData3 != exchangeContact.BusinessPhone)
        {
            toSave = true;
            contact.AddressNumberOrData3 = exchangeContact.BusinessPhone;
        }

        if (contact.AddressNumberOrData4 != exchangeContact.BusinessPhone2)
        {
            toSave = true;
            contact.AddressNumberOrData4 = exchangeContact.BusinessPhone2;
        }

        if (contact.AddressNumberOrData5 != exchangeContact.Email)
        {
            toSave = true;
            contact.AddressNumberOrData5 = exchangeContact.Email;
        }

        if (contact.AddressNumberOrData6 != exchangeContact.OtherTelephone)
        {
            toSave = true;
            contact.AddressNumberOrData6 = exchangeContact.OtherTelephone;
        }

        if (contact.AddressNumberOrData7 != exchangeContact.BusinessFax)
        {
            toSave = true;
            contact.AddressNumberOrData7 = exchangeContact.BusinessFax;
        }

        if (contact.AddressNumberOrData8 != exchangeContact.HomeFax)
        {
            toSave = true;
            contact.AddressNumberOrData8 = exchangeContact.HomeFax;
        }

        if (contact.AddressNumberOrData9 != exchangeContact.Pager)
        {
            toSave = true;
            contact.AddressNumberOrData9 = exchangeContact.Pager;
        }
        // CrmContactData is always set to empty, so any value held there is cleared on the next
        // sync.
        var contactLink = string.Empty;
        if (contact.CrmContactData != contactLink)
        {
            toSave = true;
            contact.CrmContactData = contactLink;
        }

        if (toSave)
        {
            contact.Save();
        }
    }

    /// <summary>
    /// The new entry is saved through UpdateContact and disposed when this method returns.
    /// </summary>
    private static void AddContact(string exchangeUrl, Tenant tenant, PhoneEntry exchangeContact)
    {
        using var insertContact = tenant.CreatePhoneBookEntry();
        UpdateContact (exchangeUrl, insertContact, exchangeContact);
    }

    /// <summary>
    /// Same as the tenant overload, but the entry is created in the given extension's own
    /// phonebook.
    /// </summary>
    private static void AddContact(string exchangeUrl, DN extension, PhoneEntry exchangeContact)
    {
        using var insertContact = extension.CreatePhoneBookEntry();
        UpdateContact(exchangeUrl, insertContact, exchangeContact);
    }

    /// <summary>
    /// Replaces rather than merges: every tenant entry whose Tag contains "[GAL]" is deleted, then
    /// every incoming entry is created again, so no in-place updates happen here.
    /// </summary>
    public static void SynchronizeGALContacts(
        string exchangeUrl,
        List<PhoneEntry> exchangePhonebook)
    {
        using var tenant = PhoneSystem.Root.GetTenant();
        // The entry collection is disposed before the adds begin.
        using (var tenantPhonebook = tenant.GetPhoneBookEntries().GetDisposer())
        {
            foreach (var phonebook in tenantPhonebook.Where(x => x.Tag?.Contains("[GAL]") == true))
            {
                phonebook.Delete();
            }
        }

        foreach (var exchangeContact in exchangePhonebook)
        {
            AddContact(exchangeUrl, tenant, exchangeContact);
        }
    }

    /// <summary>
    /// Only tenant entries whose Tag contains [foldername] are considered, which matches the
    /// bracketed folder name that Contact.Import adds; entries from other sources are left alone.
    /// Deletions run before the add/update pass.
    /// </summary>
    public static void SynchronizePublicFolderContacts(
        string exchangeUrl,
        List<PhoneEntry> exchangePhonebook,
        string foldername)
    {
        using var tenant = PhoneSystem.Root.GetTenant();
        //server contact list
        var exchangePhonebookDictionary = exchangePhonebook.ToIgnoreNonUniqueDictionary(x => x.Tag);
        using var tenantPhonebook = tenant.GetPhoneBookEntries().GetDisposer();
        // Entries with a null Tag fail the Contains check and are excluded.
        var tenantPhonebookDictionary =
            tenantPhonebook
                .Where(x => x.Tag?.Contains($"[{foldername}]") == true)
                .ToIgnoreNonUniqueDictionary(x => x.Tag);

        foreach (var phonebook in tenantPhonebookDictionary.Values)
        {
            if (!exchangePhonebookDictionary.ContainsKey(phonebook.Tag))
            {
                phonebook.Delete();
            }
        }

        foreach (var exchangeContact in exchangePhonebook)
        {
            // An entry found by Tag is updated in place; otherwise a new tenant entry is created.
            if (tenantPhonebookDictionary.TryGetValue(exchangeContact.Tag, out var contact))
            {
                UpdateContact(exchangeUrl, contact, exchangeContact);
            }
            else
            {
                AddContact(exchangeUrl, tenant, exchangeContact);
            }
        }
    }

    /// <summary>
    /// userId is looked up as an extension number. Unlike the tenant syncs, every tagged entry in
    /// the extension's book counts as synced, so any tagged entry absent from the list is deleted,
    /// while untagged entries are kept.
    /// </summary>
    public static void SynchronizePersonalContacts(
        string exchangeUrl,
        string userId,
        List<PhoneEntry> exchangePhonebook)
    {
        
        using var extension = PhoneSystem.Root.GetDNByNumber(userId);
        //server contact list
        var exchangePhonebookDictionary = exchangePhonebook.ToIgnoreNonUniqueDictionary(x => x.Tag);

        using (var tenantPhonebook = extension.GetPhoneBookEntries().GetDisposer())
        {
            foreach (var phonebook in tenantPhonebook.Where(x => !string.IsNullOrEmpty(x.Tag)))
            {
                if (!exchangePhonebookDictionary.ContainsKey(phonebook.Tag))
                {
                    phonebook.Delete();
                }
            }
        }

        // The book is read again after the deletions so the lookup holds only surviving entries.
        using var survivingPhonebook = extension.GetPhoneBookEntries().GetDisposer();
        var tenantPhonebookDictionary =
            survivingPhonebook
                .Where(x => !string.IsNullOrEmpty(x.Tag))
                .ToIgnoreNonUniqueDictionary(x => x.Tag);

        foreach (var exchangeContact in exchangePhonebook)
        {
            if (tenantPhonebookDictionary.TryGetValue(exchangeContact.Tag, out var contact))
            {
                UpdateContact(exchangeUrl, contact, exchangeContact);
            }
            else
            {
                AddContact(exchangeUrl, extension, exchangeContact);
            }
        }
    }
}
