/*
 * Finds the single next hotfix for this server. CheckAsync loads the hotfix feed from the default
 * URI and deserializes it into a HotfixList. It keeps items whose target OS matches, whose
 * sequence is above the installed hotfix sequence, and whose listed server versions match the
 * running version. The lowest such sequence wins, so hotfixes are offered one at a time and in
 * order. CreateUpdate then fills a factory-made HotfixUpdate from that item and builds its
 * download link from the same base URI.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using ConfigurationManagementModel;
using Microsoft.Extensions.Logging;
using ProductUpdater.Categories.Hotfixes;
using ProductUpdater.Items;
using ProductUpdater.Services;
using ProductUpdater.Utilities;

namespace ProductUpdater.Categories;

internal class HotfixUpdateSource : IUpdateSource
{
    private readonly Func<HotfixUpdate> _updateFactory;
    private readonly XmlSerializer _serializer;
    private readonly ILogger<HotfixUpdateSource> _logger;
    private readonly ISystemAccessor _systemAccessor;

    public HotfixUpdateSource(ILogger<HotfixUpdateSource> logger, ISystemAccessor systemAccessor, Func<HotfixUpdate> updateFactory)
    {
        _logger = logger;
        _systemAccessor = systemAccessor;
        _updateFactory = updateFactory;
        // Created once here and reused by every CheckAsync call on this source.
        _serializer = new XmlSerializer(typeof(HotfixList));
    }

    public string Name => "hotfixes";
    
    public async Task<IEnumerable<IUpdate>> CheckAsync(IUpdateHandler updateService, CancellationToken cancellationToken)
    {
        var url = _systemAccessor.DefaultUri + "hotfixes/hotfixes.xml";
        var doc = await updateService.LoadXmlAsync(url, cancellationToken);
        var pbxVersion = _systemAccessor.PbxVersion;
        var localVersion = _systemAccessor.Hotfix;

        // Example: with hotfix 3 installed and feed sequences 4, 5 and 7 all matching, ordering by
        // sequence and taking the first yields 4, not the newest 7. Versions is turned into an
        // array so it is parsed once and can also be handed to CreateUpdate.
        var hotfixes = ((HotfixList) _serializer.Deserialize(doc.CreateReader()))
            .Updates.Select(item => new
            {
                Hotfix = item,
                Versions = GetVersions(item).ToArray(),
                TargetOS = TargetOSUtils.Parse(item.TargetOS)
            })
            .Where(tuple => TargetOSUtils.IsMatches(_systemAccessor, tuple.TargetOS) 
                            && tuple.Hotfix.Sequence > localVersion 
                            && tuple.Versions.Any(version => VersionService.VersionMatch(pbxVersion, version))
            ).OrderBy(tuple => tuple.Hotfix.Sequence)
            .FirstOrDefault();
        // When no item qualifies, including an empty feed, the result is an empty sequence rather
        // than null.
        if (hotfixes == null)
        {
            return Array.Empty<IUpdate>();
        }
        return new IUpdate[]
        {
            CreateUpdate(hotfixes.Hotfix, hotfixes.Versions, localVersion)
        };
    }

    private List<Version> GetVersions(HotfixModel hotfix)
    {
        // The pbx_version text is split on commas with empty entries dropped, and each part is
        // trimmed and kept only if Version.TryParse accepts it. Bad parts are logged and skipped.
        // For example, "16.0.1, x, 16.0.2" gives two versions and one logged error. A missing
        // element gives an empty list, so that item can never match the server version.
        return hotfix.PbxVersion?
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Aggregate(new List<Version>(), (acc, stringVersion) =>
            {
                if (Version.TryParse(stringVersion.Trim(), out var version))
                {
                    acc.Add(version);
                }
                else
                {
                    _logger.LogError("Cannot parse pbx_version from '{StringVersion}'", stringVersion);
                }
                return acc;
            }) ?? new List<Version>();
    }

    private HotfixUpdate CreateUpdate(HotfixModel nextHotfix, Version[] versions, int localVersion)
    {
        var update = _updateFactory();
        // A value of -1 is treated as no hotfix installed, and LocalVersion is then left unset.
        if (localVersion != -1)
        {
            update.LocalVersion = localVersion.ToString(CultureInfo.InvariantCulture);
        }

        update.ServerVersion = nextHotfix.Sequence.ToString(CultureInfo.InvariantCulture);
        update.Filename = nextHotfix.FileName;
        update.Description = nextHotfix.Description;
        update.DescriptionLink = nextHotfix.DescriptionLink;
        update.Category = "hotfix";
        update.Name = nextHotfix.Name;
        update.Sequence = nextHotfix.Sequence;
        update.PbxVersions = versions;
        // The link uses the same base URI as the feed, with the hotfix file name under the
        // hotfixes folder.
        update.DownloadLink = _systemAccessor.DefaultUri + "hotfixes/" + nextHotfix.FileName;
        return update;
    }
}
