/*
 * Reads and writes the last version for which an update e-mail was sent, kept as a small XML
 * document in a system accessor property.
 */
using ProductUpdater.Utilities;
using System;
using System.Xml.Linq;

namespace ProductUpdater.Schedule;

public class UpdateNotificationData
{
    /// <summary>
    /// Null when nothing was stored, when the element is missing, or when its text is not a valid
    /// version.
    /// </summary>
    public Version LastVersion;

    private const string EmailSentAboutRevisionElementName = "EmailSentAboutRevision";

    public static UpdateNotificationData Read(ISystemAccessor systemAccessor)
    {
        var data = new UpdateNotificationData();

        var optionsValue = systemAccessor.UpdateNotificationData;

        if (!string.IsNullOrEmpty(optionsValue))
        {
            var xml = GenericUtilsNet.SafeXDocument.Parse(optionsValue);
            var lastVersion = xml.Root.Element(EmailSentAboutRevisionElementName);

            if (lastVersion != null && Version.TryParse(lastVersion.Value, out var version))
            {
                data.LastVersion = version;
            }
        }

        return data;
    }

    internal void Save(ISystemAccessor systemAccessor)
    {
        var doc = new XDocument();
        var root = new XElement("UpdateNotification");

        doc.Add(root);

        // Save calls ToString on LastVersion, so LastVersion must be set before saving.
        var lastVersion = new XElement(EmailSentAboutRevisionElementName, LastVersion.ToString());

        root.Add(lastVersion);

        // Writes unindented XML, e.g.
        // <UpdateNotification><EmailSentAboutRevision>1.2.3</EmailSentAboutRevision></UpdateNotification>.
        var optionsValue = doc.ToString(SaveOptions.DisableFormatting);

        systemAccessor.UpdateNotificationData = optionsValue;
    }
}
