/*
 * Describes a phone system release read from an XML element and compares it with the running PBX
 * version. The element constructor maps file name, version, name, description, type and target OS.
 * It builds the download link from the default URI plus "sp150/" and the file name. With the
 * log-only constructor the system accessor stays null, so ReadLocalVersion leaves the local
 * version null and OutOfDate reports true. Beta and alpha releases are left out of the update
 * counter.
 */
using System.Xml.Linq;

using Microsoft.Extensions.Logging;

using ProductUpdater.Services;
using ProductUpdater.Utilities;

namespace ProductUpdater.Items;

public class PhoneSystemUpdate(ILogger<Update> log) : Update(log), IUpdateType
{
    private readonly ISystemAccessor _systemAccessor;

    public PhoneSystemUpdate(ILogger<Update> log, ISystemAccessor systemAccessor, XElement element) : this(log)
    {
        string? fileName = element.Element("resource_name64").Value;
        base.Filename = fileName;

        base.ServerVersion = element.Element("systemversion").Value;
        base.Name = element.Element("spname").Value;
        base.Description = element.Element("description").Value;
        base.DescriptionLink = element.Element("description_link")?.Value;
        UpdateType = UpdateTypeUtilites.GetUpdateType(element.Element("type")?.Value);
        // When DefaultUri is null, the concatenation yields just "sp150/" followed by the file
        // name.
        base.DownloadLink = systemAccessor.DefaultUri?.ToString() + "sp150/" + fileName;
        _systemAccessor = systemAccessor;

        string? target = element.Element("targetos")?.Value;
        this.TargetOS = TargetOSUtils.Parse(target);
    }

    public UpdateType UpdateType { get; set; }

    public TargetOS TargetOS { get; set; }

    public override void ReadLocalVersion(string baseDir, string category, IUpdateHandler? updateService)
    {
        Category = category;
        // This gives null when no accessor was supplied, which makes the item count as outdated.
        LocalVersion = _systemAccessor?.PbxVersion.ToString();
    }

    public override bool OutOfDate => string.IsNullOrEmpty(LocalVersion) || (VersionStringComparer.CompareStatic(LocalVersion, ServerVersion) < 0);

    public override bool IsShownInCounter() => this.UpdateType != UpdateType.Beta && this.UpdateType != UpdateType.Alpha;
}
