/*
 * Sorts phonebook contacts by the source their Tag marks and checks a contact's fields. Tags
 * starting with people/ or [CRM mark Google Workspace and CRM entries, and any other non-empty tag
 * counts as Microsoft 365. Validate checks fields in a fixed order and throws
 * PhoneBookValidationException naming the first one that fails.
 */
using GenericUtilsNet;
using System;
using SOLLAVEX.Configuration;

namespace ExtensionUtils
{
    public static class PhoneBookEntryExtensions
    {
		public static bool IsMicrosoft365Entry(this PhoneBookEntry contact)
		{
			// Google and CRM prefixes are excluded first, so any other non-empty tag counts here;
			// an empty or null tag never does.
			if (IsGoogleWorkspaceEntry(contact))
				return false;

			if (IsCrmEntry(contact))
				return false;

			return !string.IsNullOrEmpty(contact.Tag);
		}

		public static bool IsGoogleWorkspaceEntry(this PhoneBookEntry contact)
		{
			if (string.IsNullOrEmpty(contact.Tag))
			{
				return false;
			}

			return contact.Tag.StartsWith("people/", StringComparison.Ordinal);
		}

		
		public static bool IsCrmEntry(this PhoneBookEntry contact)
		{
			// A null tag gives false.
			return contact.Tag?.StartsWith("[CRM", StringComparison.Ordinal) ?? false;
		}
		
		private static bool IsValidPhone(string phoneNumber)
        {
            // Blank numbers pass; only non-blank ones must satisfy GenericValidators.IsValidPhone.
            return string.IsNullOrWhiteSpace(phoneNumber) || GenericValidators.IsValidPhone(phoneNumber);
        }
        public static void Validate(this PhoneBookEntry contact)
        {
            // Checks run in this order and the first failure throws, so one call reports a single
            // field, labelled Mobile, Mobile2, Home and so on after the slot it covers.
            if (!IsValidPhone(contact.PhoneNumber))
                throw new PhoneBookValidationException("Mobile");
            if (!IsValidPhone(contact.AddressNumberOrData0))
                throw new PhoneBookValidationException("Mobile2");
            if (!IsValidPhone(contact.AddressNumberOrData1))
                throw new PhoneBookValidationException("Home");
            // Slots 2, 6 and 8 hold text capped at 50 characters; null passes.
            if (contact.AddressNumberOrData2 != null && contact.AddressNumberOrData2.Length > 50)
                throw new PhoneBookValidationException("Title", "WARNINGS.LENGTH_NOT_MORE_50_CHARS");
            if (!IsValidPhone(contact.AddressNumberOrData3))
                throw new PhoneBookValidationException("Business");
            if (!IsValidPhone(contact.AddressNumberOrData4))
                throw new PhoneBookValidationException("Business2");
            // Slot 5 holds an email, checked only when non-blank.
            if (!string.IsNullOrWhiteSpace(contact.AddressNumberOrData5) && !GenericValidators.IsValidEmail(contact.AddressNumberOrData5))
                throw new PhoneBookValidationException("Email");
            if (contact.AddressNumberOrData6 != null && contact.AddressNumberOrData6.Length > 50)
                throw new PhoneBookValidationException("Other", "WARNINGS.LENGTH_NOT_MORE_50_CHARS");
            if (!IsValidPhone(contact.AddressNumberOrData7))
                throw new PhoneBookValidationException("BusinessFax");
            if (contact.AddressNumberOrData8 != null && contact.AddressNumberOrData8.Length > 50)
                throw new PhoneBookValidationException("Department", "WARNINGS.LENGTH_NOT_MORE_50_CHARS");
            if (!IsValidPhone(contact.AddressNumberOrData9))
                throw new PhoneBookValidationException("Pager");
            // At least one of first name, last name or company must be non-blank.
            if (string.IsNullOrWhiteSpace(contact.FirstName) && string.IsNullOrWhiteSpace(contact.LastName) && string.IsNullOrWhiteSpace(contact.CompanyName))
                throw new PhoneBookValidationException("FirstName", "WARNINGS.CONTACTS_SPECIFY_NAME_SURNAME_COMPANY");
            if (contact.FirstName != null && contact.FirstName.Length > 50)
                throw new PhoneBookValidationException("FirstName", "WARNINGS.LENGTH_NOT_MORE_50_CHARS");
            if (contact.LastName != null && contact.LastName.Length > 50)
                throw new PhoneBookValidationException("LastName", "WARNINGS.LENGTH_NOT_MORE_50_CHARS");
            if (contact.CompanyName != null && contact.CompanyName.Length > 50)
                throw new PhoneBookValidationException("CompanyName", "WARNINGS.LENGTH_NOT_MORE_50_CHARS");
			// At least one of the Mobile, Home or Business numbers must be given; the other number
			// slots don't count.
			if (string.IsNullOrWhiteSpace(contact.PhoneNumber) && string.IsNullOrWhiteSpace(contact.AddressNumberOrData1) && string.IsNullOrWhiteSpace(contact.AddressNumberOrData3))
				throw new PhoneBookValidationException("PhoneNumber", "WARNINGS.CONTACTS_SPECIFY_PHONE_NUMBER");
		}
    }
}
