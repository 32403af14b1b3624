/*
 * Filters change notifications for directory users, calendars and mailbox contacts, then applies
 * them to phone extensions and phonebooks. A batch must pass checks on configuration, per-identity
 * enablement, the subscription secret and the licence. User and contact batches go to one splitter
 * block, which creates one ActionBlock per identity key on first use and forwards the batch to it.
 * Batches for one identity therefore run strictly in posting order, while different identities run
 * on separate blocks. Calendar notifications bypass the queue and only request a full event
 * resync. Configuration is read again on every call, so a change applies to the next batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Integration.Microsoft365.Events.Interproc;
using Integration.Microsoft365.Extensions;
using Integration.Microsoft365.Notifications.Models;
using Integration.Microsoft365.Storing;
using Integration.Microsoft365.Synchronization;
using Microsoft.Extensions.Logging;
using Microsoft.Graph.Models;
using SOLLAVEX.Configuration;
using DN = SOLLAVEX.Configuration.DN;
using IEmailConfiguration = Graph.Access.Configuration.IEmailConfiguration;

namespace Integration.Microsoft365.Notifications;

internal class Microsoft365NotificationProcessor : IMicrosoft365NotificationProcessor, IDisposable
{
	private readonly IMicrosoft365DirectoryReader _directoryReader;
	private readonly ILogger<Microsoft365NotificationProcessor> _logger;
	private readonly Func<IUserSync> userSyncFactory;
	private readonly IMicrosoft365SubscriptionSecretManager _secretManager;
	private readonly Graph.Access.Configuration.IMicrosoft365ConfigurationRepository _configrationRepository;
	private readonly IEventSyncProducer _calendarSyncProducer;
	private readonly IPhoneSystem _phoneSystem;
	/// <summary>
	/// Each tuple holds the identity key, the batch and the shared-mailbox flag. With default
	/// options the splitter handles one tuple at a time, so only it reads and writes
	/// _contactProcessors and no lock is needed.
	/// </summary>
	private readonly ActionBlock<(string, Notification<PlainResourceData>[], bool)> _splitterBlock;
	/// <summary>
	/// Maps each identity key to its block. Entries are never removed, so the handler kind picked
	/// for the first batch of a key is kept for all later batches of that key.
	/// </summary>
	private readonly Dictionary<string, ActionBlock<Notification<PlainResourceData>[]>> _contactProcessors = [];
	
	public Microsoft365NotificationProcessor(IMicrosoft365DirectoryReader directoryReader,
		Graph.Access.Configuration.IMicrosoft365ConfigurationRepository configrationRepository,
		ILogger<Microsoft365NotificationProcessor> logger,
		Func<IUserSync> userSyncFactory,
		IMicrosoft365SubscriptionSecretManager secretManager,
		IEventSyncProducer calendarSyncProducer,
		TaskScheduler taskScheduler,
		IPhoneSystem phoneSystem)
	{
		_logger = logger;
		this.userSyncFactory = userSyncFactory;
		_phoneSystem = phoneSystem;
		_calendarSyncProducer = calendarSyncProducer;
		_secretManager = secretManager;
		_configrationRepository = configrationRepository;
		_directoryReader = directoryReader;
		// With default MaxDegreeOfParallelism every block runs one message at a time. Because the
		// handlers return tasks, the next batch waits until the previous task completes.
		var options = new ExecutionDataflowBlockOptions { TaskScheduler = taskScheduler };
		_splitterBlock = new ActionBlock<(string, Notification<PlainResourceData>[], bool)>(tuple =>
		{
			if (!_contactProcessors.TryGetValue(tuple.Item1, out var actionBlock))
			{
				if (tuple.Item1 == "users")
				{
					actionBlock = new(notifications => ProcessAzureADUsersNotificationAsync(notifications), options);
				}
				else
				{
					// The shared-mailbox flag only matters when the block is created. A later
					// batch for the same identity reaches the existing block whatever its flag.
					if (tuple.Item3)
					{
						actionBlock =
							new ActionBlock<Notification<PlainResourceData>[]>(notifications =>
								ProcessSharedMailboxNotification(tuple.Item1, notifications), options);
					}
					else
					{
						actionBlock =
							new ActionBlock<Notification<PlainResourceData>[]>(notifications =>
								ProcessContactsNotification(tuple.Item1, notifications), options);
					}
				}

				_contactProcessors.Add(tuple.Item1, actionBlock);
			}

			// Post does not wait for processing, so the splitter moves on at once while the
			// identity block does the slow directory and phone-system work.
			actionBlock.Post(tuple.Item2);
		}, options);
	}

	public void ProcessUsersNotificationAsync(Notification<PlainResourceData>[] notifications)
	{
		// All directory-user batches share one fixed key, so they are serialized against each
		// other and never against contact batches.
		_splitterBlock.Post(("users", notifications, false));
	}

	/// <summary>
	/// Runs on the "users" block. Each notification is resolved to a directory user, which then
	/// clears, updates or creates the matching extension. Any exception ends the rest of the batch.
	/// </summary>
	private async Task ProcessAzureADUsersNotificationAsync(Notification<PlainResourceData>[] notifications)
	{
		var remoteUserId = string.Empty;
		try
		{
			_logger.LogTrace("About to process azure user notification");
			var pubConfig = _configrationRepository.ReadConfig().Public;
			var config = pubConfig.ADUsers;
			if (!config.IsEnabled)
			{
				_logger.LogTrace("Ignore notification because azure user sync disabled");
				return;
			}

			// One notification with a bad ClientState rejects the whole batch. An empty batch
			// passes because Any returns false. The secret is checked against a fixed identity,
			// not per user.
			if (notifications.Any(x => !_secretManager.IsValidSecret("nowhere@company.example", x.ClientState)))
			{
				_logger.LogTrace("Ignore notification because notification secret is not supplied properly");
				return;
			}

			LogNotifications(notifications);
			// Extensions are read once per batch and shared by every notification in it. The using
			// releases them when the method returns.
			using var extensions = _phoneSystem.GetExtensions().GetDisposer();
			foreach (var notification in notifications)
			{
				// Deletions are ignored here. A disabled account is handled below by unlinking its
				// extension instead.
				if (notification.ChangeType == "deleted")
				{
					continue;
				}

				var userId = notification.ResourceData?.Id;
				if (!string.IsNullOrEmpty(userId))
				{
					// Kept outside the loop so the catch block can name the user being processed
					// when the failure happened.
					remoteUserId = userId;
					var user = await _directoryReader.GetUserAsync(userId, CancellationToken.None);
					var remoteUser = user;
					if (remoteUser == null)
					{
						_logger.LogInformation("Microsoft365NotificationProcessor.ProcessAzureADUsersNotificationAsync get null user after notification! ");
						continue;
					}

					// Shared mailboxes appear as directory users but must not become extensions.
					// Their contacts arrive through ProcessContactNotificationAsync instead.
					if (remoteUser.IsSharedMailbox())
					{
						continue;
					}

					// AccountEnabled is nullable. Only an explicit false unlinks the extension;
					// null continues as enabled.
					if (remoteUser.AccountEnabled == false)
					{
						// The link is found through the stored user-id property. Removing these
						// three properties detaches the extension, but the extension itself is
						// kept.
						var matchedExt = extensions.FirstOrDefault(x => x.GetPropertyValue("AZURE_USER_ID") == remoteUser.Id);
						if (matchedExt != null)
						{
							matchedExt.DeleteProperty("AZURE_USER_ID");
							matchedExt.DeleteProperty("AZURE_AD_USER");
							matchedExt.DeleteProperty("TEAMS_NUMBER");
							matchedExt.Save();

							_logger.LogInformation("Microsoft365NotificationProcessor.ProcessAzureADUsersNotificationAsync " +
								"Azure AD properties are deleted for user: {DisplayName} ({UserPrincipalName}), because user Account is disabled",
								remoteUser.DisplayName, remoteUser.UserPrincipalName);
						}

						continue;
					}

					_logger.LogInformation("Microsoft365NotificationProcessor.ProcessAzureADUsersNotificationAsync for user: {DisplayName} ({UserPrincipalName}) ", remoteUser.DisplayName, remoteUser.UserPrincipalName);
					// Members always pass. Guests pass only when SyncGuestUsers is set, and any
					// other type is skipped. For example, UserType "guest" with SyncGuestUsers
					// true continues, because the comparison ignores case.
					if (!string.Equals(remoteUser.UserType, "Member", StringComparison.OrdinalIgnoreCase)
					    && !(pubConfig.ADUsers.SyncGuestUsers &&
					         string.Equals(remoteUser.UserType, "Guest", StringComparison.OrdinalIgnoreCase)))
					{
						continue;
					}

					if (!config.IsUserPrincipalNameEnabled(remoteUser.UserPrincipalName))
					{
						_logger.LogTrace("Ignore notification because upn {UserPrincipalName} is not enabled for sync", remoteUser.UserPrincipalName);
						continue;
					}

					var userObj = new AzureDirectoryUser(remoteUser);
					var context = new ExtensionContext(extensions);
					var matchingExtension = remoteUser.GetMatchedExtension(extensions);
					if (matchingExtension != null)
					{
						// An extension that already exists is only saved when UpdateExtension
						// reports a change. This avoids a write for every notification.
						var updated = context.UpdateExtension(matchingExtension, userObj, config.IsSyncOfficePhone);
						if (updated)
						{
							matchingExtension.Save();
						}

						continue;
					}


					// No extension matched, so a fresh sync object creates or links one through
					// the shared context.
					var userSync = userSyncFactory();
					await userSync.SynchronizeUserAsync(config, context, new Subscriptions(true), userObj, extension: null, CancellationToken.None);
				}
			}
		}
		catch (Exception ex)
		{
			// Catching here keeps the per-identity block from faulting. A faulted ActionBlock
			// would refuse every later batch for "users".
			_logger.LogError("Error processing notification for userId {RemoteUserId}: {Message}", remoteUserId, ex.Message);
		}
	}

	public Task ProcessLifecycleNotificationsAsync(LifecycleNotification[] lifecycleNotifications, CancellationToken token)
	{
		return Task.CompletedTask;
	}

	private void LogNotifications(Notification<PlainResourceData>[] notifications)
	{
		// Skips the loop completely when trace logging is off.
		if (!_logger.IsEnabled(LogLevel.Trace))
		{
			return;
		}


		foreach (var notification in notifications)
		{
			_logger.LogTrace("Received notification with id {Id} and type {Type}", notification.SubscriptionId, notification.ChangeType);
		}
	}

	public void ProcessEventNotificationAsync(string upn, Notification<PlainResourceData>[] notifications, bool isLicensed)
	{
		_logger.LogTrace("About to process azure calendar notification");
		var config = _configrationRepository.ReadConfig().Public.ADUsers;
		// Rejects the batch if sync is off, the identity is not enabled, a secret is wrong or the
		// licence is missing.
		if (!IsNotificationValid(config, upn, notifications, isLicensed))
		{
			return;
		}

		_logger.LogInformation("Microsoft365NotificationProcessor.ProcessEventNotificationAsync for user: {Upn}. All events will be Resynchronized", upn);
		LogNotifications(notifications);
		if (!_configrationRepository.ReadConfig().Public.ADUsers.SyncEvents)
		{
			_logger.LogTrace("Contact sync disabled globally");
			return;
		}

		// Asks for a resync of all events for the identity rather than applying the individual
		// changes.
		_calendarSyncProducer.SyncEvents(upn);
	}

	/// <summary>
	/// ProcessContactNotificationAsync - initiates processing notification for one user
	/// Use blockActions to process events/isSharedMailbox. If no configured processors just creates new
	/// </summary>
	public void ProcessContactNotificationAsync(string upn, Notification<PlainResourceData>[] notifications, bool islicensed, bool isSharedMailbox = false)
	{
		_logger.LogTrace("About to process azure contact notification for identity: {Upn}", upn);
		if (isSharedMailbox)
		{
			if (!IsNotificationValid(_configrationRepository.ReadConfig().Public.SharedMailboxesSync, upn, notifications, islicensed))
			{
				_logger.LogTrace("Notification is not valid for shared mailbox contacts identity mail: {Upn}", upn);
				return;
			}
		}
		else
		{
			if (!IsNotificationValid(_configrationRepository.ReadConfig().Public.ADUsers, upn, notifications, islicensed))
			{
				_logger.LogTrace("Notification is not valid for personal contacts identity mail: {Upn}", upn);
				return;
			}
		}

		LogNotifications(notifications);

		// Posted only after validation. The identity becomes the queue key, so its contact batches
		// keep their order.
		_splitterBlock.Post((upn, notifications, isSharedMailbox));
	}

	private async Task ProcessSharedMailboxNotification(string upn, Notification<PlainResourceData>[] notifications)
	{
		_logger.LogInformation("START Microsoft365NotificationProcessor.ProcessSharedMailboxNotification for user {Upn}", upn);
		try
		{
			// Shared-mailbox contacts go to the tenant-wide phonebook, not to any extension.
			using var tenant = _phoneSystem.GetTenant();
			using var companyContacts = tenant.GetPhoneBookEntries().GetDisposer();
			foreach (var notification in notifications)
			{
				var contactId = notification.ResourceData?.Id;
				if (!string.IsNullOrEmpty(contactId))
				{
					// Company entries are matched by their stored identity. A missing entry is
					// logged, and a non-deleted change then creates one.
					var entry = companyContacts.FirstOrDefault(x => x.GetMicrosoft365Identity() == contactId);
					if (entry == null)
					{
						_logger.LogTrace("No company contacts found for shared mailbox:{Upn} with contact Id: {ContactId}", upn, contactId);
					}

					_logger.LogTrace("About to process notification type {ChangeType} for shared mailbox:{Upn} contact {FirstName} {LastName}", notification.ChangeType, upn, entry?.FirstName,
						entry?.LastName);
					// Deleting a contact with no entry does nothing.
					if (notification.ChangeType == "deleted")
					{
						entry?.Delete();
					}
					else
					{
						// Looks up the contact in the shared mailbox itself, using its identity.
						var contact = await _directoryReader.GetContactAsync(upn, contactId, CancellationToken.None);
						if (contact != null)
						{
							PhoneBookEntry? createdEntry = null;
							try
							{
								if (entry == null)
								{
									createdEntry = tenant.CreatePhoneBookEntry();
									entry = createdEntry;
								}

								_logger.LogTrace("Microsoft365NotificationProcessor.ProcessContactsNotification for shared mailbox: {Upn} Contac for update: {DisplayName}  {GivenName} {Surname} ", upn, contact.DisplayName,
									contact.GivenName, contact.Surname);

								// The true flag and the identity mark the entry as coming from
								// this shared mailbox. Save happens only when something changed.
								var updated = Microsoft365BaseUpdateContacts.UpdateContact(entry, contact, true, upn);
								if (updated != null)
								{
									entry.Save();
								}
							}
							finally
							{
								// Only an entry created in this iteration is disposed here. Found
								// entries belong to companyContacts and are released with it.
								createdEntry?.Dispose();
							}
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			// The error is logged and the rest of the batch is dropped, but the block stays usable
			// for later batches.
			_logger.LogError(ex, "Error while Microsoft365NotificationProcessor.ProcessSharedMailboxNotification  {Upn}", upn);
		}

		_logger.LogInformation("END Microsoft365NotificationProcessor.ProcessSharedMailboxNotification for {Upn}", upn);
	}

	private async Task ProcessContactsNotification(string upn, Notification<PlainResourceData>[] notifications)
	{
		_logger.LogInformation("START Microsoft365NotificationProcessor.ProcessContactsNotification for user {Upn}", upn);
		// Checked when the batch is processed, not when it is posted, so disabling sync also stops
		// batches already queued.
		if (!_configrationRepository.ReadConfig().Public.ADUsers.SyncPersonalContacts)
		{
			_logger.LogTrace("Contact sync disabled globally");
			return;
		}

		try
		{
			using var extensions = _phoneSystem.GetExtensions().GetDisposer();
			foreach (var notification in notifications)
			{
				var contactId = notification.ResourceData?.Id;
				if (string.IsNullOrEmpty(contactId) || string.IsNullOrEmpty(notification.Resource))
				{
					continue;
				}

				// The owner id comes from the resource path, not from the queue key. Each
				// notification is attributed to the user it names.
				var resourceId = GetResourceId(notification.Resource);
				if (string.IsNullOrEmpty(resourceId))
				{
					continue;
				}

				var user = await _directoryReader.GetUserAsync(resourceId, CancellationToken.None);
				if (user == null)
				{
					continue;
				}

				// The contact is applied only when that user has a linked extension with contact
				// sync turned on.
				var matchingExtension = user.GetMatchedExtension(extensions);
				if (matchingExtension == null)
				{
					_logger.LogTrace("No any extensions found with upn {Upn} with resourceId: {ResourceId}", upn, resourceId);
					continue;
				}

				if (!matchingExtension.IsContactSyncEnabled())
				{
					_logger.LogTrace("Contact sync disabled for extension");
					continue;
				}

				using var phonebook = matchingExtension.GetPhoneBookEntries().GetDisposer();
				// Personal entries are matched by Tag, whereas company entries are matched by
				// identity.
				var entry = phonebook.FirstOrDefault(x => x.Tag == contactId);
				if (entry == null)
				{
					_logger.LogTrace("No personal contacts found for user: {Upn} with contact Id: {ContactId}", upn, contactId);
				}

				_logger.LogTrace("About to process notification type {ChangeType} for user: {Upn} Contac for update:  {FirstName} {LastName} ", notification.ChangeType, upn, entry?.FirstName, entry?.LastName);
				if (notification.ChangeType == "deleted")
				{
					entry?.Delete();
					continue;
				}

				// The contact is read from the mailbox of the user found in the resource path.
				var contact = await _directoryReader.GetContactAsync(resourceId, contactId, CancellationToken.None);
				if (contact == null)
				{
					continue;
				}

				PhoneBookEntry? createdEntry = null;
				try
				{
					if (entry == null)
					{
						createdEntry = matchingExtension.CreatePhoneBookEntry();
						entry = createdEntry;
					}

					_logger.LogInformation("Microsoft365NotificationProcessor.ProcessContactsNotification for user: {Upn} Contac for update: {DisplayName}  {GivenName} {Surname} ", upn, contact.DisplayName,
						contact.GivenName, contact.Surname);

					// False marks the entry as a personal contact. A non-null result means the
					// entry changed and must be saved.
					var updated = Microsoft365BaseUpdateContacts.UpdateContact(entry, contact, false);
					if (updated != null)
					{
						entry.Save();
					}
				}
				finally
				{
					createdEntry?.Dispose();
				}
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error while Microsoft365NotificationProcessor.ProcessContactsNotification  {Upn}", upn);
		}

		_logger.LogInformation("END Microsoft365NotificationProcessor.ProcessContactsNotification for {Upn}", upn);
	}

	private static string GetResourceId(string resourcePath)
	{
		// Expects a four-part path. "users/abc/contacts/xyz" gives "abc", while
		// "/users/abc/contacts/xyz" splits into five parts and gives an empty string.
		var s = resourcePath.Split('/');
		if (s.Length == 4)
		{
			return s[1];
		}

		return string.Empty;
	}

	/// <summary>
	/// Checks run in order and stop at the first failure, which is logged at trace level. The
	/// licence is checked last, after the secrets.
	/// </summary>
	private bool IsNotificationValid(IEmailConfiguration config, string upn, Notification<PlainResourceData>[] notifications, bool islicensed)
	{
		_logger.LogTrace("About to process azure notification");
		if (!config.IsEnabled)
		{
			_logger.LogTrace("Ignore notification because azure user sync disabled");
			return false;
		}

		if (notifications == null || string.IsNullOrWhiteSpace(upn))
		{
			_logger.LogTrace("Ignore notification because upn is not provided");
			return false;
		}

		if (!config.IsUserPrincipalNameEnabled(upn))
		{
			_logger.LogTrace("Ignore notification because upn {Upn} is not enabled for sync", upn);
			return false;
		}

		if (notifications.Any(x => !_secretManager.IsValidSecret(upn, x.ClientState)))
		{
			_logger.LogTrace("Ignore notification because notification secret is not supplied properly");
			return false;
		}

		if (!islicensed)
		{
			_logger.LogTrace("Ignore notification because pbx doesn't have appropriate license");
			return false;
		}

		return true;
	}

	public void Dispose()
	{
		// Completes only the splitter. Any later Post returns false, so new notifications are
		// dropped.
		_splitterBlock.Complete();
	}
}
