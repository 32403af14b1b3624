/*
 * Installs a voice prompt set for one language. The constructor takes the languageid attribute as
 * Filename, which also serves as the set's folder. It also reads the version and download link,
 * and takes Name and description from the element's name and text. The local version is read from
 * SetInfo.xml in that folder under the prompts path. UpdateAsync streams the zip straight from
 * DownloadLink through a fresh HttpClient, not through the update handler. It extracts each file
 * entry under the prompts folder, passes SetInfo.xml to the accessor for the database, and then
 * marks the set current.
 */
using System.Xml.Linq;
using System.IO.Compression;

using Microsoft.Extensions.Logging;

using ProductUpdater.Services;
using ProductUpdater.Utilities;

namespace ProductUpdater.Items;

internal sealed class PromptSetUpdate : Update
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ISystemAccessor _systemAccessor;
    public PromptSetUpdate(ILogger<PromptSetUpdate> log, ISystemAccessor systemAccessor, IHttpClientFactory httpClientFactory, XElement element) : base(log)
    {
        _systemAccessor = systemAccessor;
        _httpClientFactory = httpClientFactory;
        this.TargetDirectory = systemAccessor.PromptsPath;
        this.Filename = element.Attribute("languageid").Value;
        this.ServerVersion = element.Attribute("version").Value;
        this.Name = element.Name.LocalName;
        this.Description = element.Value;

        this.DescriptionLink = element.Element("description_link")?.Value;

        this.DownloadLink = element.Attribute("download").Value;
    }

    public override void ReadLocalVersion(string baseDir, string category, IUpdateHandler? updateService)
    {
        this.Category = category;
        string localFile = Path.Combine(this.TargetDirectory, this.Filename, "SetInfo.xml");
        // Without SetInfo.xml the local version stays as it was. OutOfDate still reports true when
        // that value is empty.
        if (!File.Exists(localFile))
            return;
        XDocument document = XDocument.Load(localFile);
        // The version is taken from the version attribute of the root's info element.
        this.LocalVersion = document.Root.Element("info").Attribute("version").Value;
    }

    public override bool OutOfDate => string.IsNullOrEmpty(LocalVersion) || (VersionStringComparer.CompareStatic(LocalVersion, ServerVersion) < 0);

    public override async Task UpdateAsync(IUpdateHandler updater, CancellationToken cancellationToken)
    {
        using HttpClient client = _httpClientFactory.CreateClient();
        using Stream zip = await client.GetStreamAsync(this.DownloadLink, cancellationToken).ConfigureAwait(false);
        using ZipArchive archive = new ZipArchive(zip);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Directory entries have an empty Name and are skipped, because the folders are
            // created from each file's own path below.
            if (entry.Name != "")
            {
                // A path outside the prompts folder throws here and stops the extraction. Files
                // extracted before it stay on disk, and the version is not updated.
                string destination = GetExtractionPath(entry);
                string extractTo = Path.GetDirectoryName(destination)!;
                Directory.CreateDirectory(extractTo);
                Stream data = entry.Open();
                await using (data.ConfigureAwait(false))
                {
                    await Utilities.Utilities.CopyStreamAsync(data, destination).ConfigureAwait(false);
                }
            }
        }



        // write prompt data to db
        _systemAccessor.WritePromptsToDb(Path.Combine(this.TargetDirectory, this.Filename, "SetInfo.xml"));
        // The version is updated only after every entry and the database write have succeeded.
        this.LocalVersion = this.ServerVersion;
    }

    private string GetExtractionPath(ZipArchiveEntry entry)
    {
        // An empty TargetDirectory resolves to the current directory. The prefix always ends in a
        // separator, so a sibling folder such as "prompts2" cannot match "prompts".
        string baseDir = Path.GetFullPath(string.IsNullOrEmpty(this.TargetDirectory) ? "." : this.TargetDirectory);
        string prefix = Path.EndsInDirectorySeparator(baseDir) ? baseDir : baseDir + Path.DirectorySeparatorChar;
        // Example: base "/data/prompts" with entry "en/a.wav" gives "/data/prompts/en/a.wav",
        // which is accepted. Entry "../x.wav" resolves to "/data/x.wav", which is rejected. The
        // comparison is ordinal and case-sensitive.
        string destination = Path.GetFullPath(Path.Combine(baseDir, entry.FullName));
        if (!destination.StartsWith(prefix, StringComparison.Ordinal))
            throw new IOException($"Archive entry '{entry.FullName}' is outside of the prompts folder");
        return destination;
    }
}
