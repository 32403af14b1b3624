/*
 * Mirrors one shared mailbox's contacts into the tenant phone book. The existing entries that
 * belong to that mailbox are filtered out first. Entries whose stored identity no longer appears
 * among the fetched contacts are marked for deletion. Each fetched contact then either updates its
 * entry, found by shared-mailbox tag, or fills a newly created one. Saves and deletes are
 * committed as two batches, and any exception is logged rather than rethrown. DeleteContacts
 * removes every entry of a mailbox and returns how many there were.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using GenericUtilsNet;

using Integration.Microsoft365.Extensions;

using Microsoft.Extensions.Logging;
using Microsoft.Graph.Models;

using SOLLAVEX.Configuration;


namespace Integration.Microsoft365.Synchronization
{
	public static class Microsoft365SyncCompanyContacts
	{
		public static void SynchronizeCompanyContacts(ILogger logger, IPhoneSystem ps, string sharedMailbox, IList<Contact> office365PhoneBook)
		{
			logger.LogTrace("About to synchronize company contacts from following shared mailbox: {SharedMailbox}", sharedMailbox);
			try
			{
				int updated = 0;
				int deleted = 0;
				int created = 0;
				using (Tenant tenant = ps.GetTenant())
				{
					List<PhoneBookEntry> entriesToSave = new List<PhoneBookEntry> ();
					List<PhoneBookEntry> entriesToDelete = new List<PhoneBookEntry> ();
					using (IArrayDisposer<PhoneBookEntry> existingMicrosoft365ContactsSet = tenant.GetPhoneBookEntries ().GetDisposer ())
					{
						// Ownership is tested against the lowercased mailbox name, so mailbox case
						// in the caller's value does not matter here.
						PhoneBookEntry[] existingMicrosoft365Contacts = (from x in existingMicrosoft365ContactsSet where x.IsMicrosoft365CompanyEntryOfSharedMailBox (sharedMailbox.ToLowerInvariant ()) select x).ToArray ();
						Dictionary<string, Contact> office365PhoneBookDict = office365PhoneBook.ToIgnoreNonUniqueDictionary (x => x.Id!);

						// compute entries to delete
						for (int i = 0; i < existingMicrosoft365Contacts.Length; i++)
						{
							PhoneBookEntry itemToCheck = existingMicrosoft365Contacts[i];
							// An entry is marked for deletion when no fetched contact has the id
							// stored on it, so a contact removed from the mailbox disappears from
							// the phone book.
							if (!office365PhoneBookDict.ContainsKey (itemToCheck.GetMicrosoft365Identity ()))
							{
								++deleted;
								entriesToDelete.Add (itemToCheck);
							}
						}

						// Update or create
						Dictionary<string, PhoneBookEntry> existingPbDict = existingMicrosoft365Contacts.ToIgnoreNonUniqueDictionary (x => x.Tag);

						foreach (Contact cnt in office365PhoneBook)
						{
							// The tag is built the same way UpdateContact writes it, so this
							// lookup finds entries saved by earlier runs.
							string tag = CompanyPhoneBookEntryExtensions.CreateSpecialSharedMailboxTag (cnt.Id!, sharedMailbox);

							if (existingPbDict.TryGetValue (tag, out PhoneBookEntry? existingContact))
							{
								PhoneBookEntry? ret = Microsoft365BaseUpdateContacts.UpdateContact (existingContact, cnt, true, sharedMailbox);
								if (ret is not null)
								{
									++updated;
									entriesToSave.Add (ret);
								}
							}
							else
							{
								PhoneBookEntry pbEntryToBoAdded = tenant.CreatePhoneBookEntry ();
								// Created is counted before the entry is filled. If UpdateContact
								// throws, the new entry is disposed and the exception reaches the
								// outer catch, so nothing from this run is saved.
								++created;
								try
								{
									// The return value is ignored because a new entry is saved
									// whether or not any field was set.
									Microsoft365BaseUpdateContacts.UpdateContact (pbEntryToBoAdded, cnt, true, sharedMailbox);
								}
								catch
								{
									pbEntryToBoAdded.Dispose ();
									throw;
								}
								entriesToSave.Add (pbEntryToBoAdded);
							}
						}
						if ((updated + created) > 0)
						{
							// The empty using body only disposes what OMSave returns, and it runs
							// only when at least one entry was created or updated.
							using (CollectionTransactionsHelper.OMSave (entriesToSave, "Update shared contacts during Microsoft 365 synchronization")) { }
						}
						// Deletion runs after saving and uses the list computed before any
						// updates.
						if (deleted > 0)
						{
							using (CollectionTransactionsHelper.OMDelete (entriesToDelete, "Delete shared contacts during Microsoft 365 synchronization")) { }
						}
					}
				}
				logger.LogTrace("PBX company contacts synchronization info for shared mailbox {SharedMailbox}, created {Created}, updated {Updated}, deleted {Deleted}", sharedMailbox, created, updated, deleted);
			}
			catch (Exception ex)
			{
				// Failures are logged and swallowed, so the caller gets no signal and the counts
				// line above is not written.
				logger.LogError(ex, "Error while Office365SyncCompanyContacts.SynchronizeCompanyContacts. Synchronizing company contacts from {SharedMailbox}", sharedMailbox);
			}
		}

		public static int DeleteContacts(ILogger logger, IPhoneSystem ps, string sharedMailbox)
		{
			logger.LogTrace("About to delete all company contacts for {SharedMailbox}", sharedMailbox);
			using (Tenant tenant = ps.GetTenant())
			{
				// Here the ownership filter is passed to GetDisposer instead of a LINQ query, but
				// it uses the same lowercased mailbox test.
				using (IArrayDisposer<PhoneBookEntry> existingMicrosoft365Contacts = tenant.GetPhoneBookEntries ().GetDisposer (x => x.IsMicrosoft365CompanyEntryOfSharedMailBox (sharedMailbox.ToLowerInvariant ())))
				{
					if (existingMicrosoft365Contacts.Length > 0)
					{
						// No transaction description is passed, and the returned object is
						// disposed at once.
						CollectionTransactionsHelper.OMDelete (existingMicrosoft365Contacts, null).Dispose ();
					}
					// Returns the number of matched entries, which is zero when the mailbox owns
					// none.
					return existingMicrosoft365Contacts.Length;
				}
			}
		}
	}
}
