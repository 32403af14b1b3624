/*
 * Deletes existing phone-system configuration objects before a restore, unless the phone-system
 * Clean option is off. Each category is fetched from the owner's PhoneSystemRoot and filtered
 * through PhoneSystemCleanManager.DeleteExistedObject, and the matches are deleted, with one
 * progress step per category. External lines are kept but their routing rules are emptied. Tenant
 * phonebook entries, inbound caller ID blocks and office holidays are removed next, followed by
 * voicemail box information. Any exception skips the remaining steps and is reported, but the
 * owner's WaitForCleanup always runs afterwards.
 */
using System;
using System.Linq;
using _BRIVOLIA.Tasks;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;
using LoggerNet;
using LoggerExtensions = LoggerNet.LoggerExtensions;

namespace _BRIVOLIA.BackupRestore.RestoreTasks
{
	public class ClearOMTask : DependedTask
	{
		private readonly _brivoliaRestore _owner;

		public ClearOMTask(_brivoliaRestore owner, params BaseTask[] tasks) : base(owner, tasks)
		{
			_owner = owner;

			Name = "Cleaning Object Model";
			Description = "Cleaning Object Model...";

			HasProgress = true;
			CurrentProgressValue = 0;

			_action = CleanOM;

			// Reads owner.Options on each call rather than capturing the value at construction.
			SkipTask = () =>
			{
				var restoreOptions = owner.Options;
				return !restoreOptions.IncludePhoneSystem.Clean;
			};
		}

		private void CleanOM(BaseTask task)
		{
			if (!CanContinue)
				return;
			ClearOldData();
		}

		private void ClearOldData()
		{
			CurrentProgressValue = 0;
			// Twelve steps: ten increments below, up to the external lines, plus two in
			// ClearTenantData.
			MaxProgressValue = 12;
			FireProgressChanged();
			try
			{
				var phoneSystemRoot = _owner.PhoneSystemRoot;
				Log.LogInformation("Clear old data");

				Log.LogInformation("Clear old codecs");
				CollectionTransactionsHelper.OMDelete(
					phoneSystemRoot.GetParameters().Extract(p => _owner.PhoneSystemCleanManager.DeleteExistedObject(p)));
				CurrentProgressValue++;
				FireProgressChanged();

				Log.LogInformation("Clear old gateways");
				// Gateways are deleted one at a time through item.Delete instead of OMDelete; an
				// exception here skips every later category.
				using (var gateways = phoneSystemRoot.GetGateways().GetDisposer())
				{
					foreach (var item in gateways.Where(x => _owner.PhoneSystemCleanManager.DeleteExistedObject(x)))
					{
						item.Delete();
					}
				}
				CurrentProgressValue++;
				FireProgressChanged();

				Log.LogInformation("Clear Announcements");
				CollectionTransactionsHelper.OMDelete(
					phoneSystemRoot.GetAllAnnouncements().Extract(a => _owner.PhoneSystemCleanManager.DeleteExistedObject(a)));
				CurrentProgressValue++;
				FireProgressChanged();

				Log.LogInformation("Clear Audio Feeds");
				CollectionTransactionsHelper.OMDelete(
					phoneSystemRoot.GetAllAudioFeeds().Extract(a => _owner.PhoneSystemCleanManager.DeleteExistedObject(a)));
				CurrentProgressValue++;
				FireProgressChanged();

				Log.LogInformation("Clear old prompt sets");
				CollectionTransactionsHelper.OMDelete(
					phoneSystemRoot.GetPromptSets().Extract(p => _owner.PhoneSystemCleanManager.DeleteExistedObject(p)));
				CurrentProgressValue++;
				FireProgressChanged();

				CollectionTransactionsHelper.OMDelete(
					phoneSystemRoot.GetBlackListEntries()
						.Extract(bl => _owner.PhoneSystemCleanManager.DeleteExistedObject(bl)));
				CurrentProgressValue++;
				FireProgressChanged();

				CollectionTransactionsHelper.OMDelete(
					phoneSystemRoot.GetDN().Extract(d => _owner.PhoneSystemCleanManager.DeleteExistedObject(d)));
				CurrentProgressValue++;
				FireProgressChanged();

				CollectionTransactionsHelper.OMDelete(
					phoneSystemRoot.GetOutboundRules().Extract(or => _owner.PhoneSystemCleanManager.DeleteExistedObject(or)));
				CurrentProgressValue++;
				FireProgressChanged();

				CollectionTransactionsHelper.OMDelete(phoneSystemRoot.GetExtensionGroups().Extract(p => _owner.PhoneSystemCleanManager.DeleteExistedObject(p)));
				CurrentProgressValue++;
				FireProgressChanged();

				// Lines are kept and only their routing rules are emptied. A failed save is
				// swallowed so the other lines are still processed.
				using (var collection = phoneSystemRoot.GetExternalLines().GetDisposer())
				{
					foreach (var line in collection)
					{
						try
						{
							line.RoutingRules = Array.Empty<ExternalLineRule>();
							line.Save();
						}
						catch
						{
							// ignored
						}
					}
				}
				CurrentProgressValue++;
				FireProgressChanged();

				using (var tenant = phoneSystemRoot.GetTenant())
				{
					ClearTenantData(tenant);
				}

				// Not counted as a progress step.
				phoneSystemRoot.CleanUpVoiceMailBoxInformation();
			}
			catch (Exception e)
			{
				Log.LogError("Error in ClearOldData");
				Log.LogException(e);
				FireError(e);
			}
			finally
			{
				// Runs after both success and failure, so the owner's cleanup wait is never
				// skipped.
				_owner.WaitForCleanup();
			}
		}

		/// <summary>
		/// Provides the last two of the twelve progress steps; phonebook entries and caller ID
		/// blocks share the first.
		/// </summary>
		private void ClearTenantData(Tenant tenant)
		{
			CollectionTransactionsHelper.OMDelete(
				tenant.GetPhoneBookEntries().Extract(p => _owner.PhoneSystemCleanManager.DeleteExistedObject(p)));

			// Deleted in full, without the DeleteExistedObject filter applied to the other
			// categories.
			CollectionTransactionsHelper.OMDelete(tenant.InboundCallerIDBlock);
			CurrentProgressValue++;
			FireProgressChanged();

			CollectionTransactionsHelper.OMDelete(
				tenant.GetOfficeHolidays().Extract(p => _owner.PhoneSystemCleanManager.DeleteExistedObject(p)));
			CurrentProgressValue++;
			FireProgressChanged();
		}

	}
}
