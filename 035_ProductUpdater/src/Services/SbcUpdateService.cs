/*
 * Checks and updates the session border controllers: reads the SBC update feed (061's SbcUpdates,
 * sbc/sbcupdate.xml under DOWNLOADS_URL), keeps the updates meant for this PBX version (all of them,
 * or releases only), and compares the newest with the version each connected SBC reports at run
 * time. An update is pushed to the SBC through ISystemAccessor.PushSBC with the update's resource.
 */
using System.Xml.Serialization;
using _BRIVOLIA.SBC;
using Autofac.Features.OwnedInstances;
using Microsoft.Extensions.Logging;
using ProductUpdater.Utilities;

namespace ProductUpdater.Services;

public class SbcUpdateService : ISbcUpdateService
{
    internal const string FeedName = "sbc/sbcupdate.xml";
    private const string ReleaseType = "release";

    private readonly ISbcService _sbcService;
    private readonly ISystemAccessor _systemAccessor;
    private readonly Func<Owned<IUpdateHandler>> _handlerFactory;
    private readonly ILogger<SbcUpdateService> _log;

    public SbcUpdateService(ISbcService sbcService, ISystemAccessor systemAccessor, Func<Owned<IUpdateHandler>> handlerFactory, ILogger<SbcUpdateService> log)
    {
        _sbcService = sbcService;
        _systemAccessor = systemAccessor;
        _handlerFactory = handlerFactory;
        _log = log;
    }

    public string Category => "sbc";

    /// <summary>
    /// Downloads and parses the feed on every call. The Owned handler is disposed right after
    /// loading, before parsing. Each PbxVersions entry is a prefix test: "20" matches PBX "20.0.1",
    /// and an empty list matches every version. A null PbxVersion becomes "", which matches only
    /// entries without PbxVersions. MaxBy returns the highest SbcVersion, or null when nothing is
    /// left.
    /// </summary>
    private async Task<SbcUpdate?> GetNewestAsync(bool releaseOnly, CancellationToken cancellationToken)
    {
        string text;
        using (var handler = _handlerFactory())
        {
            text = await handler.Value.LoadFileAsync(FeedName, new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("text/xml"), cancellationToken).ConfigureAwait(false);
        }
        using var reader = new StringReader(text);
        var updates = (SbcUpdates?)new XmlSerializer(typeof(SbcUpdates)).Deserialize(reader);
        string pbxVersion = _systemAccessor.PbxVersion?.ToString() ?? "";
        return updates?.UpdatesList?
            .Where(u => !releaseOnly || string.Equals(u.Type, ReleaseType, StringComparison.OrdinalIgnoreCase))
            .Where(u => string.IsNullOrEmpty(u.PbxVersions) || u.PbxVersions.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Any(v => pbxVersion.StartsWith(v, StringComparison.Ordinal)))
            .MaxBy(u => u.SbcVersion);
    }

    /// <summary>
    /// An SBC that reports no running version never counts as out of date.
    /// </summary>
    private static bool IsOutOfDate(SBC sbc, SbcUpdate version) => sbc.RunTimeData?.Version is { } running && running < version.SbcVersion;

    public async Task<SBC> CheckSBCAsync(SBC sbc, CancellationToken cancellationToken)
    {
        var latest = await GetNewestAsync(false, cancellationToken).ConfigureAwait(false);
        // Overwrites the flag in both directions. When the feed has no matching update, the result
        // is false.
        sbc.IsOutOfDate = latest != null && IsOutOfDate(sbc, latest);
        return sbc;
    }

    public async Task<IEnumerable<SBC>> CheckSBCsAsync(IEnumerable<SBC> sbcList, CancellationToken cancellationToken)
    {
        var latest = await GetNewestAsync(false, cancellationToken).ConfigureAwait(false);
        foreach (var sbc in sbcList)
            sbc.IsOutOfDate = latest != null && IsOutOfDate(sbc, latest);
        return sbcList;
    }

    /// <summary>
    /// Yields null when no update matches the filters.
    /// </summary>
    public Task<SbcUpdate> GetLatestVersionAsync(SBC sbc, CancellationToken cancellationToken) => GetNewestAsync(false, cancellationToken)!;

    public async Task<IEnumerable<SBC>> UpdateAllReleasedAsync(CancellationToken cancellationToken)
    {
        var entries = await CheckSbcEntriesAsync(true, cancellationToken).ConfigureAwait(false);
        // A null result (no matching release) gives an empty list.
        if (entries is not { } found)
            return [];
        // ToList pushes the update to each SBC now. Since Update always returns true, every
        // out-of-date SBC is returned.
        return found.Sbcs.Where(sbc => Update(sbc, found.Version)).ToList();
    }

    public async Task<SbcUpdate> UpdateAsync(SBC sbc, CancellationToken cancellationToken)
    {
        // Considers every update type, not only releases. It pushes only when the SBC is out of
        // date, but returns the newest update either way.
        var latest = await GetNewestAsync(false, cancellationToken).ConfigureAwait(false);
        if (latest != null && IsOutOfDate(sbc, latest))
            Update(sbc, latest);
        return latest!;
    }

    public async Task<(IEnumerable<SBC> Sbcs, SbcUpdate Version)?> CheckSbcEntriesAsync(bool releaseOnly, CancellationToken cancellationToken)
    {
        var latest = await GetNewestAsync(releaseOnly, cancellationToken).ConfigureAwait(false);
        if (latest == null)
            return null;
        // Only sets the flag to true. Entries that are up to date keep whatever flag they already
        // had.
        var outOfDate = _sbcService.Entries.Where(sbc => IsOutOfDate(sbc, latest)).ToList();
        foreach (var sbc in outOfDate)
            sbc.IsOutOfDate = true;
        return (outOfDate, latest);
    }

    public bool Update(SBC sbc, SbcUpdate version)
    {
        // Logs and pushes without checking versions. Callers decide whether the SBC is out of
        // date.
        _log.LogInformation("Updating SBC {Name} to {Version}", sbc.Name, version.stVersion);
        _systemAccessor.PushSBC(sbc.ID, version.ResourceName, true);
        return true;
    }
}
