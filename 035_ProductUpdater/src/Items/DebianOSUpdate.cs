/*
 * Treats the Debian operating system as an update item. Its local version comes from the host when
 * the object is built: "0" on Windows, "10" when the Debian moniker is "buster", and "12" for any
 * other moniker. ReadLocalVersion does nothing, so that constructor value stays in place.
 * ReadServerVersionAsync copies the local value instead of asking a server. UpdateAsync passes the
 * work to DebianUpgradeService.
 */
using System.Runtime.InteropServices;

using Microsoft.Extensions.Logging;

using ProductUpdater.Categories;
using ProductUpdater.Services;
using ProductUpdater.Utilities;

namespace ProductUpdater.Items;

internal sealed class DebianOSUpdate : UpdateSubject, IDebianOSUpdate, IUpdateSource
{
    private readonly DebianUpgradeService _debianUpgradeService;
    private const string NoVersion = "0";
    private const string BusterVersion = "10";
    private const string BookwormVersion = "12";

    public DebianOSUpdate(ILogger<DebianOSUpdate> log, DebianUpgradeService debianUpgradeService, ISystemAccessor systemAccessor) : base(log)
    {
        _debianUpgradeService = debianUpgradeService;
        // Any moniker other than "buster", including null, falls through to the version 12 value.
        if (systemAccessor.IsOSPlatform(OSPlatform.Windows))
            LocalVersion = NoVersion;
        else
            LocalVersion = systemAccessor.DebianVersionMoniker == "buster" ? BusterVersion : BookwormVersion;
        Category = "debian10upgrade";
        Filename = "description.xml";
        Name = "Debian OS";
        Description = "Debian OS can be updated";
    }

    public override Task ReadServerVersionAsync(IUpdateHandler updater, CancellationToken cancellationToken)
    {
        // Both versions end up equal, and no download or lookup happens here.
        ServerVersion = LocalVersion;
        return Task.CompletedTask;

    }

    public override void ReadLocalVersion(string baseDir, string category, IUpdateHandler? updateService)
    {
        
    }

    public override Task UpdateAsync(IUpdateHandler updater, CancellationToken cancellationToken)
    {
        // Whatever the upgrade service does runs synchronously before the completed task is
        // returned.
        _debianUpgradeService.UpgradeDebian();
        return Task.CompletedTask;
    }
}
