/*
 * Installs a single integration file into the web folder's Interface/MyPhone/Integration
 * directory. Its installed version is stored in a sibling text file named after the file plus
 * ".version". Both methods set the target directory from the handler first, because the version
 * file path is derived from it.
 */
using System.Xml.Linq;

using Microsoft.Extensions.Logging;

using ProductUpdater.Services;

namespace ProductUpdater.Items;

internal sealed class IntegrationUpdate(ILogger<IntegrationUpdate> log, XElement element) : Update(log, element)
{
    void SetTargetDirectory(IUpdateHandler updateService)
    {
        // A null handler leaves TargetDirectory as it was.
        if (updateService != null)
            this.TargetDirectory = Path.Combine(updateService.HttpDir, "Interface", "MyPhone", "Integration");
    }

    public override void ReadLocalVersion(string baseDir, string category, IUpdateHandler? updateService)
    {
        SetTargetDirectory(updateService);
        Category = category;
        string file = this.PathToVersionFile;
        if (File.Exists(file))
            this.LocalVersion = File.ReadAllText(file);
    }

    public override async Task UpdateAsync(IUpdateHandler updateService, CancellationToken cancellationToken)
    {
        SetTargetDirectory(updateService);
        Directory.CreateDirectory(this.TargetDirectory);
        await updateService.LoadBinaryFileAsync(this.RelativeFilename, Path.Combine(this.TargetDirectory, this.Filename), cancellationToken).ConfigureAwait(false);
        this.LocalVersion = this.ServerVersion;        
        // The version file is written only after the download has finished, so a failed download
        // keeps the old recorded version.
        File.WriteAllText(this.PathToVersionFile, this.LocalVersion);
    }

    private string PathToVersionFile => Path.Combine(this.TargetDirectory, this.Filename + ".version");
}
