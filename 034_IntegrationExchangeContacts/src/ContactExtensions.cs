/*
 * Turns mail-server contacts into PhoneEntry records for the phonebook sync.
 * CreateImportPropertySet names the contact fields to load, and callers must set it on their item
 * views because Import reads those properties from each Contact. The Contact overload of Import
 * returns null for contacts with no name and no company. Otherwise it fills each number through
 * the phone-number overload and the email through the address overload. It also builds the Tag
 * that the repository later matches entries on.
 */
using System;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;

namespace Integration.Exchange.Contacts;

public static class ContactExtensions
{
    /// <summary>
    /// Characters stripped from phone numbers; anything else, including letters and dots, is kept.
    /// </summary>
    private const string RestrictedCharacters = "()[] /-";

    public static PropertySet CreateImportPropertySet() =>
        new (BasePropertySet.IdOnly,
            ContactSchema.GivenName,
            ContactSchema.Surname,
            ContactSchema.AssistantPhone,
            ContactSchema.BusinessPhone,
            ContactSchema.BusinessPhone2,
            ContactSchema.CarPhone,
            ContactSchema.CompanyMainPhone,
            ContactSchema.HomePhone,
            ContactSchema.HomePhone2,
            ContactSchema.MobilePhone,
            ContactSchema.OtherTelephone,
            ContactSchema.Pager,
            ContactSchema.PrimaryPhone,
            ContactSchema.CompanyName,
            ContactSchema.BusinessFax,
            ContactSchema.HomeFax,
            ContactSchema.EmailAddress1,
            ItemSchema.WebClientEditFormQueryString,
            ItemSchema.WebClientReadFormQueryString,
            ItemSchema.Id);

    /// <summary>
    /// A missing key, an empty value, or a value made only of stripped characters each give an
    /// empty string. Example with ConvertPlusTo "00": "+44 (20) 1234-5678" loses its spaces,
    /// brackets and dash to become "+442012345678", then "+" becomes "00", giving "00442012345678".
    /// </summary>
    public static string Import(this PhoneNumberDictionary phoneNumbers, PhoneNumberKey key, string ConvertPlusTo) 
    {
        if (phoneNumbers.TryGetValue(key, out var number))
        {
            if (string.IsNullOrEmpty(number))
            {
                return string.Empty;
            }
            var digits = number.Where(c => !RestrictedCharacters.Contains(c)).Select(c => c.ToString()).ToList();

            if (digits.Count == 0)
            {
                return string.Empty;
            }

            // Every "+" in the number is replaced, not only a leading one.
            return digits.Aggregate((number, digit) => number += digit).Replace("+", ConvertPlusTo);
        }
        else
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns null when given name, surname and company are all null or empty, so callers must
    /// skip null results.
    /// </summary>
    public static PhoneEntry Import(this Contact contact, string ConvertPlusTo, string name)
    {
        if (string.IsNullOrEmpty(contact.GivenName) && 
            string.IsNullOrEmpty(contact.Surname) &&
            string.IsNullOrEmpty(contact.CompanyName))
        {
            return null;
        }
            
        // The mobile number goes to Phonenumber and the car phone to MobilePhone2. Tag is the
        // contact's unique id followed by the source name in brackets, such as a folder path or a
        // user email; the sync methods find entries by this value.
        return new PhoneEntry
        {
            Firstname = contact.GivenName ?? string.Empty,
            WebClientEditFormQueryString = contact.WebClientEditFormQueryString ?? string.Empty,
            WebClientReadFormQueryString = contact.WebClientReadFormQueryString ?? string.Empty,
            Lastname = contact.Surname ?? string.Empty,
            Phonenumber = contact.PhoneNumbers.Import(PhoneNumberKey.MobilePhone, ConvertPlusTo),
            CompanyName = contact.CompanyName ?? string.Empty,
            Email = contact.EmailAddresses.Import(EmailAddressKey.EmailAddress1),
            MobilePhone2 = contact.PhoneNumbers.Import(PhoneNumberKey.CarPhone, ConvertPlusTo),
            HomePhone = contact.PhoneNumbers.Import(PhoneNumberKey.HomePhone, ConvertPlusTo),
            HomePhone2 = contact.PhoneNumbers.Import(PhoneNumberKey.HomePhone2, ConvertPlusTo),
            BusinessPhone = contact.PhoneNumbers.Import(PhoneNumberKey.BusinessPhone, ConvertPlusTo),
            BusinessPhone2 = contact.PhoneNumbers.Import(PhoneNumberKey.BusinessPhone2, ConvertPlusTo),
            OtherTelephone = contact.PhoneNumbers.Import(PhoneNumberKey.OtherTelephone, ConvertPlusTo),
            BusinessFax = contact.PhoneNumbers.Import(PhoneNumberKey.BusinessFax, ConvertPlusTo),
            HomeFax = contact.PhoneNumbers.Import(PhoneNumberKey.HomeFax, ConvertPlusTo),
            Pager = contact.PhoneNumbers.Import(PhoneNumberKey.Pager, ConvertPlusTo),
            Exchangesync = true,
            Tag = contact.Id.UniqueId + "[" + name + "]"
        };
    }

    /// <summary>
    /// Removes every "smtp:" or "SMTP:" occurrence from the address, while other casings stay. A
    /// missing key, a null entry or a null address gives an empty string.
    /// </summary>
    public static string Import(this EmailAddressDictionary emailAddresses, EmailAddressKey key) 
    {
        if (emailAddresses.TryGetValue(key, out var emailAddress))
        {
            return emailAddress?.Address?.Replace("smtp:", string.Empty).Replace("SMTP:", string.Empty) ??
                   string.Empty;
        }

        return string.Empty;
    }
}
