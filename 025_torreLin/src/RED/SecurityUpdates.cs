/*
 * Runs as a hosted service that keeps the system's blocked addresses in step with a downloaded
 * blocklist while the defense parameter is on. StartAsync reads the setting, starts the delayed
 * task if it is enabled and subscribes to parameter changes. The change handler starts or stops
 * the task when the setting flips and, on disable, removes the downloaded entries. The task waits
 * the span given by NextIpCheck, then UpdateIPs downloads the list and applies only the difference
 * to the stored entries. The LAST_BLACKLIST_DOWNLOAD parameter is the shared state that keeps runs
 * two hours apart across restarts.
 */
using Microsoft.Extensions.Hosting;
using ExtensionUtils;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using SOLLAVEX.Configuration;
using GenericUtilsNet;
using System.Globalization;
using Microsoft.Extensions.Logging;
using _torreLin.ObjectModelManager;
using System.Linq;

namespace _torreLin.RED;

internal class SecurityUpdates : IHostedService
{
    readonly IDelayedTask _taskIP;

    /// <summary>
    /// Last seen enabled state. The change handler compares against it, so repeated notifications
    /// carrying the same value do nothing.
    /// </summary>
    bool _enableIpSync;
    readonly IPhoneSystem _phoneSystem;
    readonly ILogger<SecurityUpdates> logger;
    readonly IObjectModelManager objectModelManager;
    private readonly IHttpClientFactory _httpClientFactory;

    public SecurityUpdates(CreateDelayedTask createDelayedTask, IPhoneSystem phoneSystem, ILogger<SecurityUpdates> logger, IObjectModelManager objectModelManager, IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
        // NextIpCheck is also called directly when the option is turned on at runtime.
        _taskIP = createDelayedTask.Invoke(NextIpCheck, UpdateIPs, "Check for IPs", true);
        _phoneSystem = phoneSystem;
        this.logger = logger;
        this.objectModelManager = objectModelManager;

    }


    internal bool SecurityDefenseProgramEnabled => _enableIpSync;

    #region IHostedService Implementation ==============================================================================

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _enableIpSync = _phoneSystem.GetSecDefenseProgramEnabled();

        if (_enableIpSync)
        {
            _taskIP.StartAsScheduled();
        }
        objectModelManager.ParameterChanged += Instance_ParameterChanged;


        return Task.CompletedTask;
    }

    private void Instance_ParameterChanged(NotificationEventArgs args, UpdateOperation op)
    {
        //run only if the blacklist was modified or created. Deleted parameters should only happen in DELETE SP

        if (((Parameter)args.ConfObject).Name != "SEC_DEFENSE_PROGRAM")
            return;

        var enableIpSync = _phoneSystem.GetSecDefenseProgramEnabled();

        if (enableIpSync == _enableIpSync)
            return;


        _enableIpSync = enableIpSync;

        if (_enableIpSync)
        {
            // Starting after NextIpCheck rather than at once keeps the two-hour spacing when an
            // earlier download time is still stored.
            _taskIP.StartAfter(NextIpCheck());
        }
        else
        {
            // Runs off the notification thread. Stop is awaited first, so entries are deleted only
            // after the task has stopped. Clearing LAST_BLACKLIST_DOWNLOAD makes the next enable
            // wait only 25 seconds.
            _ = Task.Run(async delegate
            {
                await _taskIP.Stop();
                _phoneSystem.DeleteParameter("LAST_BLACKLIST_DOWNLOAD");

                // Only entries carrying the AddedBy value that UpdateIPs writes are removed;
                // entries from other sources stay.
                using (var arrayDisposer = _phoneSystem.GetBlackListEntries().GetDisposer(x => x.AddedBy == "3"))
                {
                    _phoneSystem.DeleteBlackListEntries(arrayDisposer);
                }
            });
        }
    }


    public async Task StopAsync(CancellationToken cancellationToken)
    {
        logger.LogInformation("Stopping");
        // Unsubscribing before stopping means a setting change that arrives during shutdown cannot
        // restart the task.
        objectModelManager.ParameterChanged -= Instance_ParameterChanged;
        await _taskIP.Stop();
    }


    #endregion

    private TimeSpan NextIpCheck()
    {
        var now = DateTimeOffset.Now;
        var lastRun = _phoneSystem.GetParameterValue("LAST_BLACKLIST_DOWNLOAD");
        var startNow = _phoneSystem.GetParameterValue("SEC_DEFENSE_PROGRAM_STARTNOW") == "1";

        // The start-now flag, a missing value, or a value not in yyyyMMdd-HHmmss form all lead to
        // a 25-second wait. The flag is reset so that it fires only once.
        if (startNow || string.IsNullOrEmpty(lastRun) || !DateTimeOffset.TryParseExact(lastRun, "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var lastRunDate))
        {
            if (startNow)
                _phoneSystem.SetParameter("SEC_DEFENSE_PROGRAM_STARTNOW", "0");

            // first time we have no lastrun value. we start now
            return TimeSpan.FromSeconds(25);
        }

        // Example: with the last download at 10:00 UTC and now at 11:30 UTC, the wait is 30
        // minutes. At 12:10 the difference is negative and the 1-second branch is taken.
        var next = lastRunDate.AddHours(2);
        var diff = next - now;

        if (diff <= TimeSpan.FromSeconds(0))
        {
            // we are past our check. the limits probably was restarted. we only wait a few seconds so the service is started properly
            return TimeSpan.FromSeconds(1);
        }
        else
            return diff;
    }


    private async Task UpdateIPs(CancellationToken cancellationToken)
    {
        // The stamp is written in UTC before downloading, matching the AssumeUniversal parse in
        // NextIpCheck. A download that throws still counts as a run, so the next try waits two
        // hours.
        _phoneSystem.SetParameter("LAST_BLACKLIST_DOWNLOAD", DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
        var uri = new Uri("https://pbxservices.example/v1/red/blacklist");
        logger.LogInformation("Downloading latest blacklist entries from {Uri}", uri);
        var list = new List<BlackListEntry>();
        var downloaded = 0;
        // DONT STORE IT IN A FIELD. IT WILL KEEP THE OLD DNS ENTRY UNTIL OUR SERVICE STOPS
        using (var client = _httpClientFactory.CreateClient())
        {
            client.DefaultRequestHeaders.Clear();
            client.DefaultRequestHeaders.Add("User-Agent", $"BRIVOLIA-RED/{StaticVersion.FileVersion}");
            var stream = await client.GetStreamAsync(uri, cancellationToken);
            using var reader = new StreamReader(stream);
            while (await reader.ReadLineAsync(cancellationToken) is { } line)
            {
                // Lines that do not convert from CIDR are logged and skipped, so one bad line does
                // not stop the sync.
                if (IpAddressFuncs.TryConvertCidrToIpMask(line, out var ipandmask))
                {
                    var entry = _phoneSystem.CreateBlackListEntry();
                    entry.IPAddr = ipandmask.Item1.ToString();
                    entry.BlockType = 0; //IP
                    entry.AddedBy = "3";
                    entry.Description = "Blacklisted by BRIVOLIA";
                    entry.ExpiresAt = BlackListConsts.WhitelistExpiresAt;
                    entry.IPMask = ipandmask.Item2.ToString();
                    list.Add(entry);
                    downloaded++;
                }
                else
                {
                    logger.LogError("Invalid blacklist entry specified: {Line}", line);
                }
            }
        }

        var comparer = new BlackListEntryComparer();
        var deleted = 0;
        var added = 0;

        var hashset = new HashSet<string>();

        // This pass only logs duplicates, keyed by address plus mask. Distinct with the comparer
        // below does the actual removal.
        foreach (var item in list)
        {
            if (hashset.Contains(item.IPAddr + item.IPMask))
            {
                logger.LogWarning("Duplicate blacklist entry: {X}", item);
            }
            else
            {
                hashset.Add(item.IPAddr + item.IPMask);
            }
        } // for

        hashset.Clear();

        list = list.Distinct(comparer).ToList();

        // Example: stored {A, B} and downloaded {B, C} deletes A, adds C and leaves B untouched.
        // BlackListEntryComparer decides which entries are equal.
        using (var existing = _phoneSystem.GetBlackListEntries().GetDisposer(x => x.AddedBy == "3"))
        {
            var toDelete = existing.Except(list, comparer).ToArray();
            deleted = toDelete.Length;
            _phoneSystem.DeleteBlackListEntries(toDelete);

            var toAdd = list.Except(existing, comparer).ToArray();
            added = toAdd.Length;
            _phoneSystem.UpdateBlackListEntries(toAdd);
        } // using

        logger.LogInformation("{Downloaded} blacklist entries has been downloaded. {Deleted} entries were deleted. {Added} entries were added.", downloaded, deleted, added);

    } // proc

}
