/*
 * Runs the object model restore as a task. It reads the PhoneSystem section of the backup XML and
 * sends each child section either to a direct settings copy or to RestoreOMImpl, advancing
 * progress by one per section. The task itself is the IRestoreOMContext, supplying RestoreOMImpl
 * with the phone system root, the clean manager and error reporting. After all sections it retries
 * deferred property assignments and logs what still failed. It then rewrites REMOTEPBX_USERS lists
 * to the new DN ids, changes the gateway matching strategy for older backups and records the
 * backup version as parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using _BRIVOLIA.Tasks;
using LoggerNet;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.BackupRestore.RestoreTasks;

internal class RestoreOMTask : DependedTask, IRestoreOMContext
{
    private readonly _brivoliaRestore _owner;

    /// <summary>
    /// Filled by ReadMappings from the mapping file: each DN number maps to the ID it had in the
    /// backed-up system.
    /// </summary>
    private readonly Dictionary<string, string> _dnNumberToID  = new();
    private readonly Dictionary<string, string> _grpNameToID   = new();
    private          Version               _fullVersion = new();

    public RestoreOMTask(_brivoliaRestore owner, params BaseTask[] dependsOn)
        : base(owner, dependsOn)
    {
        _owner = owner;

        Name        = "Restoring Object Model";
        Description = "Restoring Object Model...";

        HasProgress          = true;
        CurrentProgressValue = 0;

        _action = RestoreOM;
        // The task is skipped when the options do not ask to restore the phone system.
        SkipTask = () =>
        {
            var opt = owner.Options;
            return !opt.IncludePhoneSystem.Restore;
        };
    }

    public IPhoneSystem PhoneSystemRoot => _owner.PhoneSystemRoot;
    public IPhoneSystemCleanManager PhoneSystemCleanManager => _owner.PhoneSystemCleanManager;
    public bool IsProvisioning => false;
    public ProvisioningAction Action => ProvisioningAction.Insert;

    private void RestoreOM(BaseTask task)
    {
        if (!CanContinue) return;

        var phoneSystemNode = _owner.DbXml?.Element("PhoneSystem");
        ReadMappings(_owner.MapXml?.Root);

        // A missing DB XML or a missing PhoneSystem element is reported as an error and thrown, so
        // the task fails instead of silently restoring nothing.
        if (phoneSystemNode == null)
        {
            Log.LogError("Backup doesn't contain PhoneSystem objects");
            var ex = new Exception("Cannot restore PhoneSystem objects");
            FireError(ex);
            throw ex;
        }

        try
        {
            // The header version drives SetBackupVersion and the gateway change below. A missing
            // or malformed version makes the Version constructor throw; the outer catch reports
            // it, and no section is restored.
            _fullVersion = new Version(phoneSystemNode.Element("header")?.Element("version")?.Value ?? "");

            _owner.PhoneSystemCleanManager.SetBackupVersion(_fullVersion);

            // One progress step per child section, header included: it is skipped but still
            // counted.
            MaxProgressValue += phoneSystemNode.Elements().Count();

            var objectModelRestorer = new RestoreOMImpl(Log, this);
            foreach (XElement objectsNode in phoneSystemNode.Elements())
            {
                // Sections are matched by element name. license, fqdn, mailSettings and
                // generalSettings are copied onto the owner, header is skipped, and any other
                // section, such as GlobalParameters, goes to RestoreOMImpl.
                if (objectsNode.Name.LocalName.Equals("license"))
                {
                    Log.LogInformation("Read license");
                    foreach (XElement propNode in objectsNode.Elements())
                    {
                        // Each license child is passed on as its element name and its text.
                        _owner.ReadLicenseParam(propNode.Name.LocalName, propNode.Value);
                    }
                }
                else if (objectsNode.Name.LocalName.Equals("fqdn") && !_owner.IgnoreFqdn)
                {
                    // Skipped when the owner ignores FQDN. An absent element sets its field to
                    // null.
                    _owner.License.ExternalFqdn = objectsNode.Element("externalFqdn")?.Value;
                    _owner.License.InternalFqdn = objectsNode.Element("internalFqdn")?.Value;
                    _owner.License.FqdnDomainCode = objectsNode.Element("domainCode")?.Value;
                }
                else if (objectsNode.Name.LocalName.Equals("mailSettings"))
                {
                    _owner.MailSettings.MailServerHost     = objectsNode.Element("mailServerHost")?.Value;
                    _owner.MailSettings.MailServerPort     = objectsNode.Element("mailServerPort")?.Value;
                    _owner.MailSettings.MailServerUser     = objectsNode.Element("mailServerUser")?.Value;
                    _owner.MailSettings.MailServerPassword = objectsNode.Element("mailServerPassword")?.Value;
                    _owner.MailSettings.MailServerUseTLS   = objectsNode.Element("mailServerUseTLS")?.Value;
                    _owner.MailSettings.MailFromAddress    = objectsNode.Element("mailFromAddress")?.Value;
                    _owner.MailSettings.MailServerType     = objectsNode.Element("mailServerType")?.Value;
                }
                else if (objectsNode.Name.LocalName.Equals("generalSettings"))
                {
                    _owner.GeneralSettings.BackupPath = objectsNode.Element("backupPath")?.Value;
                    _owner.GeneralSettings.RecordingPath = objectsNode.Element("recordingPath")?.Value;
                }
                else if (!objectsNode.Name.LocalName.Equals("header") && !objectsNode.Name.LocalName.Equals("fqdn")) // jump over these names
                    objectModelRestorer.ReadPhoneSystemObjects(objectsNode);

                CurrentProgressValue++;
                FireProgressChanged();
            }

            // Deferred assignments are retried once here, after all objects exist. Whatever is
            // still in repeatList afterwards is only logged.
            var deffered = objectModelRestorer.ProcessRepeatList();

            foreach (var d in deffered.repeatList)
            {
                Log.LogWarning("Failed to restore: {Type} {PropertyName} of object {Data}",
                    d.Property.GetType().Name, d.Property.Name, d.Snapshot);
            }

            foreach (var d in deffered.rejectedNodes)
            {
                Log.LogWarning("Rejected node: {Data}", d);
            }

            // Only external lines that carry a REMOTEPBX_USERS value are loaded. That value holds
            // DN ids from the backed-up system, which need translating to the ids assigned during
            // this restore.
            using var lines = PhoneSystemRoot.GetExternalLines().GetDisposer(x => x.GetPropertyValue("REMOTEPBX_USERS") != null);

            if (lines.Length > 0)
            {
                Dictionary<string, string> oldIDToNumber = new();
                Dictionary<string, string> newNumberToID = new();

                foreach (var pair in _dnNumberToID)
                {
                    // Inverts the mapping to old ID → number. If two numbers shared one ID, the
                    // later one wins.
                    oldIDToNumber[pair.Value] = pair.Key;
                }

                using (var allDns = PhoneSystem.Root.GetDN().GetDisposer())
                {
                    // Builds number → ID from the DNs as they exist now, after the restore.
                    newNumberToID = allDns.ToDictionary(x => x.Number, x => x.ID.ToString());
                }


                foreach (var line in lines)
                {
                    try
                    {
                        // Example: the list "12, 7" with mappings 100→12 and 101→7 gives the
                        // numbers {100, 101}. If DN 100 is now ID 45 and DN 101 is ID 46, the line
                        // gets "45,46". Unknown old ids, and numbers absent from the new system,
                        // are dropped.
                        HashSet<string> oldIds = line.GetPropertyValue("REMOTEPBX_USERS")!.Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(x => x.Trim())
                            .Select(x => oldIDToNumber.TryGetValue(x ?? "", out var s) ? s : "")
                            .Where(x => x != "")
                            .ToHashSet();

                        line.SetProperty("REMOTEPBX_USERS", string.Join(",",
                            oldIds.Select(x => newNumberToID.TryGetValue(x, out var s) ? s : "")
                                .Where(x => !string.IsNullOrEmpty(x))));

                        line.Save();
                    }
                    catch (Exception e)
                    {
                        // A failure leaves that line unchanged, and the loop continues with the
                        // next line.
                        Log.LogWarning(e, "Failed to adjust REMOTEPBX_USERS list for the line {Data}", line);
                    }
                }
            }

            foreach (var d in deffered.failedNodes)
            {
                Log.LogWarning("Failed to restore node: {Data}", d);
            }

            // For backups older than this version, each gateway's matching strategy is swapped
            // between its two values: 0 becomes 1 and 1 becomes 0.
            if (_fullVersion < new Version("18.0.6.140"))
            {
                using var gateways = PhoneSystemRoot.GetGateways().GetDisposer();
                foreach (var g in gateways)
                {
                    g.MatchingStrategy = (MatchingStrategyType) (1 - (int) g.MatchingStrategy);
                    g.Save();
                }
            }

            // Both parameters are set to the same backup version.
            PhoneSystemRoot.SetParameter(
                "RESTORED_FROM_VERSION", _fullVersion.ToString(), default(ParameterType),
                "Version of last restored backup"
            );

            PhoneSystemRoot.SetParameter(
                "ADJUST_FROM_VERSION", _fullVersion.ToString(), default(ParameterType),
                "SystemService should check and apply all required changes made since this version"
            );
        }
        catch (Exception e)
        {
            Log.LogException(e);
            FireError(e);
        }
    }

    private void ReadMappings(XElement root)
    {
        // A missing mapping file or section yields an empty table. Elements without the key
        // attribute are ignored, and a missing ID maps to an empty string.
        foreach (XElement trMappings in root?.Element("DNMappings")?.Elements() ?? Array.Empty<XElement>())
        {
            if (trMappings.Attribute("No") is {} attrNumber)
            {
                _dnNumberToID[attrNumber.Value] = trMappings.Attribute("ID")?.Value  ?? "";
            }
        }

        foreach (XElement trMappings in root?.Element("GroupMappings")?.Elements() ?? Array.Empty<XElement>())
        {
            if (trMappings.Attribute("Name") is {} attrNumber)
            {
                _grpNameToID[attrNumber.Value] = trMappings.Attribute("ID")?.Value  ?? "";
            }
        }
    }

    void IRestoreOMContext.FireError(Exception e) => FireError(e);
}
