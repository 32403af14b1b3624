/*
 * Copies one Graph contact onto a phone-book entry field by field. Each field is written only when
 * it differs, and the method returns the entry if anything changed or null if it already matched.
 * Missing source strings are compared as empty, phones and e-mail are spread over numbered address
 * slots, and the tag holds either the plain contact id or a shared-mailbox tag built from id and
 * mailbox. SynchronizeCompanyContacts uses the null result to skip unchanged entries and also
 * calls this on fresh entries just to fill them.
 */
using System;
using System.Linq;

using Integration.Microsoft365.Extensions;

using Microsoft.Graph.Models;

using SOLLAVEX.Configuration;


namespace Integration.Microsoft365.Synchronization
{
	public static class Microsoft365BaseUpdateContacts
	{
		public static PhoneBookEntry? UpdateContact(this PhoneBookEntry dest, Contact src, bool isSharedBoxContact = false, string? sharedMailbox = null)
		{
			bool changed = false;
			if (dest.FirstName != (src.GivenName ?? string.Empty))
			{
				changed = true;
				dest.FirstName = src.GivenName ?? string.Empty;
			}
			if (dest.LastName != (src.Surname ?? string.Empty))
			{
				changed = true;
				dest.LastName = src.Surname ?? string.Empty;
			}

			if (dest.PhoneNumber != (src.MobilePhone ?? string.Empty))
			{
				changed = true;
				dest.PhoneNumber = src.MobilePhone ?? string.Empty;
			}
			if (dest.CompanyName != (src.CompanyName ?? string.Empty))
			{
				changed = true;
				dest.CompanyName = src.CompanyName ?? string.Empty;
			}
			if (!isSharedBoxContact)
			{
				if (dest.Tag != src.Id)
				{
					changed = true;
					dest.Tag = src.Id;
				}
			}
			else
			{
				// This check runs after the names, mobile and company have already been written to
				// dest, so a throw here leaves those fields set.
				ArgumentNullException.ThrowIfNull (sharedMailbox, nameof (sharedMailbox));

				if (dest.Tag != CompanyPhoneBookEntryExtensions.CreateSpecialSharedMailboxTag (src.Id!, sharedMailbox))
				{
					changed = true;
					dest.Tag = CompanyPhoneBookEntryExtensions.CreateSpecialSharedMailboxTag (src.Id!, sharedMailbox);
				}
			}
			// we don't use CRM contacts from office365 so it must be always blank
			// inbound calls compares phone number with CRM contact data so it can't contain value
			string crmContactData = string.Empty;
			if (dest.CrmContactData != crmContactData)
			{
				changed = true;
				dest.CrmContactData = crmContactData;
			}

			// homePhone mapped to AddressNumberOrData1
			string[] homePhones = src.HomePhones?.ToArray () ?? Array.Empty<string> ();
			// Only the first home phone is kept, and an absent or empty list clears the slot; for
			// example, HomePhones ["111","222"] gives AddressNumberOrData1 "111".
			if (homePhones.Length > 0 && dest.AddressNumberOrData1 != homePhones[0])
			{
				changed = true;
				dest.AddressNumberOrData1 = homePhones[0];
			}
			else if (homePhones.Length == 0 && !string.IsNullOrEmpty (dest.AddressNumberOrData1))
			{
				changed = true;
				dest.AddressNumberOrData1 = string.Empty;
			}

			// title of contact mapped to AddressNumberOrData2
			if (dest.AddressNumberOrData2 != src.Title)
			{
				changed = true;
				dest.AddressNumberOrData2 = src.Title;
			}

			// businessPhones mapped to AddressNumberOrData3 and AddressNumberOrData4
			string[] businessPhones = src.BusinessPhones?.ToArray () ?? Array.Empty<string> ();
			if (businessPhones.Length > 0 && dest.AddressNumberOrData3 != businessPhones[0])
			{
				changed = true;
				dest.AddressNumberOrData3 = businessPhones[0];
			}
			else if (businessPhones.Length == 0 && !string.IsNullOrEmpty (dest.AddressNumberOrData3))
			{
				changed = true;
				dest.AddressNumberOrData3 = string.Empty;
			}
			// The second business phone goes to slot 4, and with fewer than two phones slot 4 is
			// emptied; for example, ["555"] sets slot 3 to "555" and clears slot 4.
			if (businessPhones.Length > 1 && dest.AddressNumberOrData4 != businessPhones[1])
			{
				changed = true;
				dest.AddressNumberOrData4 = businessPhones[1];
			}
			else if (businessPhones.Length < 2 && !string.IsNullOrEmpty (dest.AddressNumberOrData4))
			{
				changed = true;
				dest.AddressNumberOrData4 = string.Empty;
			}

			// mail of contact mapped to AddressNumberOrData5
			if (src.EmailAddresses != null)
			{
				// Only the first address is used. When EmailAddresses is null, slot 5 keeps its
				// old value, unlike the phone slots, which are cleared when their source is
				// missing.
				if (src.EmailAddresses!.Count > 0 && dest.AddressNumberOrData5 != src.EmailAddresses.First ().Address)
				{
					changed = true;
					dest.AddressNumberOrData5 = src.EmailAddresses.First ().Address;
				}
				else if (src.EmailAddresses.Count == 0 && !string.IsNullOrEmpty (dest.AddressNumberOrData5))
				{
					changed = true;
					dest.AddressNumberOrData5 = string.Empty;
				}
			}
			// department of contact mapped to AddressNumberOrData8
			if (dest.AddressNumberOrData8 != src.Department)
			{
				changed = true;
				dest.AddressNumberOrData8 = src.Department;
			}

			// Null tells callers nothing changed, so they can skip saving the entry.
			return changed ? dest : null;
		}
	}
}
