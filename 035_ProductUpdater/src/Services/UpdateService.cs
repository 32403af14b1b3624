/*
 * Gathers available updates from every registered source, keeps the ones that match the running
 * PBX version, and installs them one at a time. BuildListForUpdateAsync starts all source checks
 * at once with one shared handler. When it is called without explicit sources, it also adds SBC
 * updates and rewrites the stored pending-update counts. UpdateAsync checks the license, allows
 * only one install at a time, runs ProcessUpdates and then saves firmware versions.
 * CheckUpdateAsync chains the two for automatic updates, and GetNotification reads the stored
 * counts back.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Autofac.Features.OwnedInstances;
using ConfigurationManagementModel;
using ExtensionUtils;
using Microsoft.Extensions.Logging;
using ProductUpdater.Categories;
using ProductUpdater.Exceptions;
using ProductUpdater.Items;
using ProductUpdater.Utilities;
using _BRIVOLIA.Firmwares;
using _BRIVOLIA.SBC;
using SOLLAVEX.Configuration;

namespace ProductUpdater.Services;

public sealed class UpdateService : IUpdateService, IDisposable
{
	/// <summary>
	/// Items in this category stop the install loop in ProcessUpdates once they have been
	/// installed.
	/// </summary>
	public const string ServicePackCategory = "sp150";
	/// <summary>
	/// One slot, so concurrent UpdateAsync calls queue up and install one after another; a waiting
	/// caller can leave through its cancellation token.
	/// </summary>
	private readonly SemaphoreSlim _updateInstalling = new(1);

	private readonly ILogger<UpdateService> _logger;
	private readonly Func<Owned<IUpdateHandler>> _handlerServiceFactory;
	private readonly IFirmwareManager _firmwares;
	private readonly IUpdatesRestrictionProvider _updatesRestrictionProvider;
	private readonly ISbcUpdateService _sbcUpdateService;
	private readonly ISystemAccessor _systemAccessor;
	private readonly ICrmUpdateSource _serverCrmCategory;
	private readonly IPhoneSystem _phoneSystem;

	private readonly IUpdateSource[] _entities;
	/// <summary>
	/// Captured once at construction; Unrestricted always compares against this value, not the
	/// accessor's current one.
	/// </summary>
	private readonly Version _pbxVersion;

	public UpdateService(
		ILogger<UpdateService> _logger,
		IEnumerable<IUpdateSource> checkEntities,
		Func<Owned<IUpdateHandler>> handlerServiceFactory,
		IFirmwareManager firmwares,
		IUpdatesRestrictionProvider updatesRestrictionProvider,
		ISbcUpdateService sbcUpdateService,
		ISystemAccessor systemAccessor,
		ICrmUpdateSource serverCrmCategory,
		IPhoneSystem phoneSystem)
	{
		this._logger = _logger;
		this._handlerServiceFactory = handlerServiceFactory;
		this._firmwares = firmwares;
		this._updatesRestrictionProvider = updatesRestrictionProvider;
		this._sbcUpdateService = sbcUpdateService;
		this._systemAccessor = systemAccessor;
		this._serverCrmCategory = serverCrmCategory;
		this._phoneSystem = phoneSystem;

		_entities = checkEntities.ToArray();
		_pbxVersion = this._systemAccessor.PbxVersion;
	}

	public async Task<IEnumerable<IUpdate>> BuildListForUpdateAsync(CancellationToken cancellationToken, params IUpdateSource[] checkEntities)
	{
		_logger.LogInformation("Building update list...");

		bool refreshUpdatesCount = false;
		// Only a full check over all registered sources refreshes the counts, since a partial list
		// would undercount categories it did not query.
		if (checkEntities is null || checkEntities.Length == 0)
		{
			refreshUpdatesCount = true;
			checkEntities = _entities;
		}

		Owned<IUpdateHandler> updatesHandler;

		try
		{
			// If the scope behind the factory is already disposed, this throws
			// ObjectDisposedException, and the method returns an empty list instead of failing.
			updatesHandler = _handlerServiceFactory.Invoke();
		}
		catch (ObjectDisposedException)
		{
			_logger.LogDebug("Can't create UpdatesHandler");
			return Array.Empty<IUpdate>();
		}

		using (updatesHandler)
		{
			// Every check is started before any is awaited, so they run concurrently against one
			// handler that stays alive until the using block ends.
			Task<IEnumerable<IUpdate>?>[] updateTasks = checkEntities.Select(item => item.CheckAsync(updatesHandler.Value, cancellationToken)).ToArray();
			List<IUpdate> list = new(capacity: 100);

			foreach (Task<IEnumerable<IUpdate>?> task in updateTasks)
			{
				try
				{
					// Tasks are awaited in order. ServerUnreachableException aborts the whole
					// build and drops the results already gathered. Any other failure only skips
					// that source.
					IEnumerable<IUpdate>? updates = await task;
					if (updates != null)
					{
						list.AddRange(updates.Where(e => Unrestricted(e)));
					}
				}
				catch (ServerUnreachableException)
				{
					try
					{
						await Task.WhenAll(updateTasks);
					}
					catch
					{
					}
					throw;
				}
				catch (Exception ex)
				{
					_logger.LogWarning(ex, "Unknown exception");
				}
			}

			if (refreshUpdatesCount)
			{
				(IEnumerable<SBC> SbcList, SbcUpdate? SbcVersion)? value = await _sbcUpdateService.CheckSbcEntriesAsync(false, cancellationToken);
				SbcUpdate? sbcVersion = value?.SbcVersion;
				if (sbcVersion != null)
				{
					foreach (SBC sbc in value?.SbcList)
					{
						list.Add(new SBCUpdate(sbc, sbcVersion, delegate
						{
							_sbcUpdateService.Update(sbc, sbcVersion);
						}));
					}
				}
				// The counts include the SBC items just added.
				RefreshUpdatesCount(list);
			}

			return list;
		}
	}

	/// <summary>
	/// True when VersionService reports that the captured PBX version matches the item's
	/// PbxVersions.
	/// </summary>
	private bool Unrestricted(IUpdate item) => VersionService.VersionMatch(_pbxVersion, item.PbxVersions);

	public async Task<IEnumerable<IUpdate>> UpdateAsync(IEnumerable<IUpdate> items, CancellationToken cancellationToken)
	{
		// The license check runs before the semaphore, so a refused call never waits in the queue.
		if (!_updatesRestrictionProvider.IsUpdatesAllowed())
			throw new Exception("Updates are not allowed by license");

		await _updateInstalling.WaitAsync(cancellationToken);
		try
		{
			_logger.LogInformation("Starting update...");

			Task updatesTask = ProcessUpdates(items, cancellationToken);
			await updatesTask;
            // Reached only when ProcessUpdates completed without throwing, because the await above
            // rethrows its error. A failed run therefore neither saves versions nor sets the
            // success time.
            _firmwares.SaveVersions();

			if (updatesTask.IsFaulted)
				throw updatesTask.Exception;
			if (updatesTask.IsCompletedSuccessfully)
                _phoneSystem.SetSuccessfulUpdateTime();

            // Reading the CRM default and assigning it back re-applies the current value through
            // the accessor's setter whenever a CRM item was in the batch.
            if (items.Any(u => string.Equals(u.Category, _serverCrmCategory.Name, StringComparison.OrdinalIgnoreCase)))
            {
                var crmUrl = _systemAccessor.CrmIntDefault;
                if (crmUrl != null)
                {
                    _systemAccessor.CrmIntDefault = crmUrl;
                }
            }

            // Returns the caller's sequence as given, ignored items included; a deferred query
            // is enumerated again by whoever reads it.
            return items;
		}
		finally
		{
			_updateInstalling.Release();
		}
	}

	/// <summary>
	/// Installs items in order with one handler. Ignored items are skipped, and cancellation is
	/// checked before each item. A failed item is logged and remembered while the loop goes on to
	/// the next one.
	/// </summary>
	private async Task ProcessUpdates(IEnumerable<IUpdate> list, CancellationToken cancellationToken)
	{
		Exception? error = null;

		using (Owned<IUpdateHandler> updatesHandler = _handlerServiceFactory.Invoke())
		{
			foreach (IUpdate item in list)
			{
				cancellationToken.ThrowIfCancellationRequested();
				if (item.Ignore)
					continue;

				// A TaskCanceledException from a cancelled token stops the loop; any other is logged
				// and remembered like other failures.
				try
				{
					_logger.LogInformation("Updating {Name}", item.Name);

					if (item.Category == ServicePackCategory)
					{
						await item.UpdateAsync(updatesHandler.Value, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
						break;
					}

					await item.UpdateAsync(updatesHandler.Value, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
				}
				catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
				{
					throw;
				}
				catch (Exception ex)
				{
					_logger.LogError(ex, "{Name}", item.Name);
					error = ex;
				}
			}
		}

		// Only the last failure is rethrown, after the handler is disposed; earlier ones appear
		// only in the log.
		if (error != null)
			throw error;
	}

	public async Task<IEnumerable<IUpdate>> CheckUpdateAsync(CancellationToken cancellationToken, params IUpdateSource[] updateSource)
	{
		// The filtered list is built once, so Any and UpdateAsync see the same items.
		// Passing false to IsAllowedForAutoUpdate keeps only items allowed for automatic updates.
		IEnumerable<IUpdate> allowedByDate = (await BuildListForUpdateAsync(cancellationToken, updateSource))
			.Where(x => x.IsAllowedForAutoUpdate(false))
			.Where(x => x.OutOfDate)
			.ToList();

		return allowedByDate.Any() ? await UpdateAsync(allowedByDate, cancellationToken) : Array.Empty<IUpdate>();
	}

	/// <summary>
	/// Counts out-of-date items per category among those shown in the counter. For example, two
	/// out-of-date sp150 items and one crm item produce sp150 with Count 2 and crm with Count 1.
	/// With nothing pending, "[]" is stored, which clears the old counts.
	/// </summary>
	private void RefreshUpdatesCount(IEnumerable<IUpdate> list)
	{
		Dictionary<string, int> counts = new(capacity: 10);

		foreach (IUpdate item in list.Where(i => i.IsShownInCounter()))
		{
			try
			{
				// An item whose OutOfDate or Category throws is logged and left out of the counts
				// instead of aborting the refresh.
				if (item.OutOfDate)
				{
					counts.TryGetValue(item.Category, out int value);
					counts[item.Category] = value + 1;
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "{Name}", item.Name);
			}
		}

		string strings = "[]";

		if (counts.Count > 0)
		{
			List<CategoryUpdate> matches = new();
			foreach (var kvp in counts)
				matches.Add(new CategoryUpdate { Category = kvp.Key, Count = kvp.Value });

			strings = JsonSerializer.Serialize(matches);
		}

		SetNotification(strings.ToString(CultureInfo.InvariantCulture));
	}

	private void SetNotification(string data)
	{
		// A null value is stored as an empty string, which GetNotification treats as no pending
		// updates.
		_systemAccessor.UpdateNotificationList = data == null ? "" : data;
	}

	/// <summary>
	/// An empty or unparsable stored value yields an empty list; parsing uses the source-generated
	/// JSON context.
	/// </summary>
	public List<CategoryUpdate> GetNotification()
	{
		try
		{
			if (string.IsNullOrEmpty(_systemAccessor.UpdateNotificationList))
				return new List<CategoryUpdate>();

			return JsonSerializer.Deserialize<List<CategoryUpdate>>(_systemAccessor.UpdateNotificationList, MyJsonContext.Default.ListCategoryUpdate) ?? new List<CategoryUpdate>();
		}
		catch
		{
		}
		return new List<CategoryUpdate>();
	}

	public void Dispose()
	{
		_updateInstalling.Dispose();
	}
}
