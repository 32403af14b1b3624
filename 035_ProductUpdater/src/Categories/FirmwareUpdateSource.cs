/*
 * Builds firmware update items from firmwareupdates/firmwareupdate.xml on the server. Each root
 * child is a vendor with a name, a subdir and entry elements. Each entry becomes a FirmwareUpdate
 * holding its firmware alternatives, download files with optional checksums and provision files.
 * The full list then passes through the injected firmware filter. When the phone system allows
 * multiple firmwares, no check is made at all.
 */
using _BRIVOLIA.Firmwares;
using Autofac.Features.AttributeFilters;
using ExtensionUtils;
using Microsoft.Extensions.Logging;
using ProductUpdater.Items;
using ProductUpdater.Services;
using ProductUpdater.Utilities;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using GenericUtilsNet;
using SOLLAVEX.Configuration;
using static ConfigurationManagementModel.CustomProperties;

namespace ProductUpdater.Categories;

internal sealed class FirmwareUpdateSource : IUpdateSource
{
    private readonly ISystemAccessor systemAccessor;
    /// <summary>
    /// Autofac resolves this filter by the FilterType.Firmwares key.
    /// </summary>
    private IUpdatesFilter updatesFilter { get; }
    private readonly IPhoneSystem phoneSystem;
    private readonly IFirmwareManager firmwares;
    private readonly ILogger<FirmwareUpdateSource> _log;
    private ILogger<FirmwareUpdate> _firmwareLogger;

    public FirmwareUpdateSource(ISystemAccessor systemAccessor, [KeyFilter(FilterType.Firmwares)] IUpdatesFilter updatesFilter,
        IPhoneSystem phoneSystem, IFirmwareManager firmwares, ILogger<FirmwareUpdateSource> _log, ILogger<FirmwareUpdate> firmwareLogger)
    {
        this.systemAccessor = systemAccessor;
        this.updatesFilter = updatesFilter;
        this.phoneSystem = phoneSystem;
        this.firmwares = firmwares;
        this._log = _log;
        _firmwareLogger = firmwareLogger;
    }

    public const string Category = "firmwareupdates";
    public const string ListFile = "firmwareupdate.xml";


    public string Name => Category;

    public async Task<IEnumerable<IUpdate>> CheckAsync(IUpdateHandler updateService, CancellationToken cancellationToken)
    {
        if (phoneSystem.GetParameter<bool>(PhoneAllowMultiFirmwares))
        {
            _log.LogDebug("Manual firmware management enabled, updates disabled");
            // Returns an empty result without contacting the server.
            return new IUpdate[0];
        }

        return updatesFilter.Filter(await GetFirmwareList(updateService, cancellationToken));
    }

    private async Task<List<IUpdate>> GetFirmwareList(IUpdateHandler upd, CancellationToken cancellationToken)
    {
        _log.LogInformation("Firmwares: checking for updates");
        var doc1 = await upd.LoadXmlAsync(Category + "/" + ListFile, cancellationToken).ConfigureAwait(false);
        var res = new List<IUpdate>();
        // Every root child is treated as a vendor, whatever its element name is.
        foreach (var e in doc1.Root.Elements())
        {
            LoadManufacturer(e, res);
        }

        return res;
    }

    private void LoadManufacturer(XElement man, List<IUpdate> list)
    {
        if (man == null)
        {
            return;
        }

        var vendorName = man.Element("name").Value;

        foreach (var child in man.Elements("entry"))
        {
            // Read once per entry, so a vendor without subdir throws NullReferenceException only
            // when it has entries.
            var subdir = man.Element("subdir").Value;
            var model = LoadModel(child, subdir, vendorName);
            list.Add(model);
        }
    }


    private FirmwareUpdate LoadModel(XElement e, string subdir, string vendor)
    {
        var name = e.Element("ua").Value;
        var fw = new FirmwareUpdate(_firmwareLogger)
        {
            Firmwares = firmwares,
            Name = name,
            Language = e.Element("language").Value,
            Vendor = vendor,
            Revision = e.Element("revision").Value,
            DescriptionLink = e.Element("description_link")?.Value,
            Category = Category,
            Subdirectory = subdir,
            LocalVersion = firmwares.GetLocalFirmware(name)?.LocalVersion
        };

        // The entry's own alternative always comes first. Further alternative elements are added
        // only when HasMultiFirmwares is exactly the string "1".
        fw.FirmwareAlternatives.Add(ReadAlternative(e));
        if (systemAccessor.HasMultiFirmwares == "1")
        {
            foreach (var child in e.Elements("alternative"))
            {
                fw.FirmwareAlternatives.Add(ReadAlternative(child));
            }
        }

        foreach (var child in e.Elements("downloadfile"))
        {
            fw.Downloads.Add(child.Value);
            var checksum = child.Attribute("checksum")?.Value;
            if (!string.IsNullOrEmpty(checksum))
            {
                // TryAdd keeps the first checksum for a repeated file name, while Downloads still
                // lists the name twice.
                fw.File2Hash.TryAdd(child.Value, checksum);
            }
        }

        foreach (var child in e.Elements("provisionfile"))
        {
            fw.Patches.Add(child.Value);
        }

        // Joins every alternative version, so a main 1.2 plus an alternative 1.3 gives "1.2, 1.3".
        fw.ServerVersion = string.Join(", ", fw.FirmwareAlternatives.Select(v => v.Version));
        // The description always comes from the entry's own alternative, which is first in the
        // list.
        fw.Description = fw.FirmwareAlternatives.First().Description;

        // The entry's pbx_version limits which phone system versions this firmware applies to.
        fw.ReadRestriction(e);

        return fw;
    }

    private static FirmwareAlternative ReadAlternative(XElement e)
    {
        // The version, info and firmware children are required and throw when missing; the
        // checksum attribute on firmware is optional.
        return new FirmwareAlternative(e.Element("version").Value, e.Element("info").Value, e.Element("firmware").Value, e.Element("firmware").Attribute("checksum")?.Value);
    }
}
