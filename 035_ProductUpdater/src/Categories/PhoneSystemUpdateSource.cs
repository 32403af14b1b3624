/*
 * Decides which phone system version to offer next. On Linux with AllowLatestVersion set, it skips
 * the feed, runs the version-checker script and offers the highest listed version above the
 * installed one as a Beta update. Otherwise it loads the service-pack feed and keeps items for
 * this OS whose version is above the installed one. On Linux it then narrows those items to the
 * versions the script reports as available, before GetNextVersion chooses one. At most one update
 * is ever returned.
 */
using Microsoft.Extensions.Logging;
using ProductUpdater.Items;
using ProductUpdater.Services;
using ProductUpdater.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.XPath;

namespace ProductUpdater.Categories;

internal sealed class PhoneSystemUpdateSource : IUpdateSource
{
    private readonly ILogger<PhoneSystemUpdateSource> _log;

    /// <summary>
    /// Stands in as the installed version when PbxVersion is null, so every feed version compares
    /// as newer.
    /// </summary>
    private static readonly Version ZeroVersion = new Version(0, 0, 0, 0);

    private readonly Func<XElement, PhoneSystemUpdate> _itemFactory;
    private readonly Func<PhoneSystemUpdate> _emptyItemFactory;
    private readonly ISystemAccessor _systemAccessor;

    public PhoneSystemUpdateSource(
        ILogger<PhoneSystemUpdateSource> _log,
        Func<XElement, PhoneSystemUpdate> itemFactory,
        Func<PhoneSystemUpdate> emptyItemFactory,
        ISystemAccessor systemAccessor)
    {
        this._log = _log;
        _itemFactory = itemFactory;
        _emptyItemFactory = emptyItemFactory;
        _systemAccessor = systemAccessor;
    }

    public string Name => "phonesystem";

    /// <summary>
    /// Returns the feed items whose ServerVersion is greater than the installed version, in
    /// ascending order. For example, with 16.0.1 installed and a feed of 16.0.0, 16.0.3 and 16.0.2,
    /// the result is 16.0.2 then 16.0.3.
    /// </summary>
    private List<PhoneSystemUpdate> GetNewVersions(IList<PhoneSystemUpdate> sp)
    {
        var local = _systemAccessor.PbxVersion ?? ZeroVersion;
        return sp
            .Where(i => new Version(i.ServerVersion) > local)
            .OrderBy(i => new Version(i.ServerVersion))
            .ToList();
    }

    /// <summary>
    /// Runs the script at LinuxVersionCheckerScriptPath and reads its standard output after the
    /// process has exited, one version per line. Reading stops at the first blank line, so any
    /// output after that line is ignored.
    /// </summary>
    private async Task<List<string>> GetAvailableVersions()
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(_systemAccessor.LinuxVersionCheckerScriptPath)
            {
                RedirectStandardOutput = true
            }
        };

        process.Start();
        await process.WaitForExitAsync();
        var versions = new List<string>();
        while (true)
        {
            var line = process.StandardOutput.ReadLine()?.Trim();
            if (string.IsNullOrEmpty(line))
            {
                break;
            }
            versions.Add(line);
        }

        return versions;
    }

    public List<PhoneSystemUpdate> GetServerList(IUpdateHandler updateService, XDocument doc)
    {
        var sp_updates = new List<PhoneSystemUpdate>();
        try
        {
            // A document with no root yields an empty list. Each element goes through the item
            // factory, and then its installed version is read from the local template directory
            // under "sp150".
            foreach (var item in doc.Root?.Elements() ?? Array.Empty<XElement>())
            {
                var spUpdate = _itemFactory(item);
                try
                {
                    spUpdate.ReadLocalVersion(updateService.LocalTemplateDir, "sp150", updateService);
                }
                catch (ObjectDisposedException) { }
                catch (TaskCanceledException) { }
                catch (Exception e)
                {
                    // A failure while reading the local version is logged, and the item is still
                    // considered for the list.
                    _log.LogError(e, "{Name}", spUpdate.Name);
                }
                // Only items whose target OS matches this system are kept.
                if (TargetOSUtils.IsMatches(_systemAccessor, spUpdate.TargetOS))
                {
                    sp_updates.Add(spUpdate);
                }
            }
        }
        catch (ObjectDisposedException) { }
        catch (TaskCanceledException) { }
        catch (Exception e)
        {
            // An error outside the per-item handling ends the loop but keeps the items gathered so
            // far. Disposal and cancellation exceptions are swallowed without logging.
            _log.LogError(e, "Unknown exception");
        }

        return sp_updates;
    }
    
    public async Task<IEnumerable<IUpdate>> CheckAsync(IUpdateHandler updateService, CancellationToken cancellationToken)
    {
        PhoneSystemUpdate? nextVersion = null;
        if (_systemAccessor.IsOSPlatform(OSPlatform.Linux)
            && !string.IsNullOrEmpty(_systemAccessor.AllowLatestVersion))
        {
            var localVersion = _systemAccessor.PbxVersion!;
            // Every script line must parse as a Version. Ordering ascending and taking the last
            // picks the highest newer version. For example, with 16.0.1 installed and script
            // output of 16.0.0, 16.0.2 and 16.0.5, this yields 16.0.5.
            var nextBetaVersion = (await GetAvailableVersions())
                .Select(x => new Version(x))
                .Where(x => x > localVersion)
                .OrderBy(x => x)
                .LastOrDefault();

            if (nextBetaVersion != null)
            {
                // There is no feed item on this path, so the Beta update is built from scratch
                // with the empty-item factory.
                nextVersion = _emptyItemFactory();
                nextVersion.ServerVersion = nextBetaVersion.ToString();
                nextVersion.LocalVersion = localVersion.ToString();
                nextVersion.UpdateType = UpdateType.Beta;
                nextVersion.Category = "sp150";
                nextVersion.Name = "BRIVOLIA PhoneSystem";
            }
        }
        else
        {
            var url = _systemAccessor.DefaultUri + "sp150/servicepackupdate.xml";
            var doc = await updateService.LoadXmlAsync(url, cancellationToken)
                                            .ConfigureAwait(false);
            // get all the new sp updates
            var sp = GetServerList(updateService, doc);
            var newVersions = GetNewVersions(sp);
            if (newVersions.Count != 0 && _systemAccessor.IsOSPlatform(OSPlatform.Linux))
            {
                var versions = await GetAvailableVersions();
                newVersions = newVersions.Where(x => versions.Contains(x.ServerVersion))
                                            .ToList();
            }
            nextVersion = newVersions.GetNextVersion();
        }

        // The list holds at most one update, and an empty list means there is nothing to offer.
        var result = new List<Update>();
        if (nextVersion != null)
        {
            result.Add(nextVersion);
        }

        return result;
    }
}
