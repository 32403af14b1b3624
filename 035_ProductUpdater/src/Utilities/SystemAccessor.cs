/*
 * Gives the updater typed access to phone system parameters, fixed paths and the host platform.
 * Most members are thin properties that read or write one named parameter on every access, with
 * nothing cached. A few add parsing: a missing or non-numeric hotfix reads as -1 and an unparsable
 * version as null. Others read the local file system, and the installing flag is a parameter whose
 * presence alone marks an install in progress.
 */
using _BRIVOLIA.Mail;
using ExtensionUtils;
using GenericUtilsNet;
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using SOLLAVEX.Configuration;

namespace ProductUpdater.Utilities;

internal class SystemAccessor : ISystemAccessor
{
    private readonly IPhoneSystem _phoneSystemAccessor;
    private readonly IRuntimeInformationService _runtimeInformationService;

    public SystemAccessor(
        IPhoneSystem phoneSystemAccessor,
        IRuntimeInformationService runtimeInformationService)
    {
        this._phoneSystemAccessor = phoneSystemAccessor;
        this._runtimeInformationService = runtimeInformationService;
    }

    public string AppDataPath => PathUtils.GetAppDataInstancePath();

    public string AllowLatestVersion => _phoneSystemAccessor.GetParameterValue("ALLOW_LATEST_VERSION");

    public string LinuxVersionCheckerScriptPath => OsPaths.Of("/usr/sbin/BRIVOLIAServicePackVersion");

    public string UpdateNotificationList
    {
        get => _phoneSystemAccessor.GetParameterValue("UPDATE_NOTIFICATION");
        set => _phoneSystemAccessor.SetParameter("UPDATE_NOTIFICATION", value);
    }

    public string CrmIntDefault
    {
        get => _phoneSystemAccessor.GetParameterValue("CRMINT_DEFAULT");
        set => _phoneSystemAccessor.SetParameter("CRMINT_DEFAULT", value);
    }

    public string PromptsPath
    {
        get
        {
            // Returns the "Sets" folder under the prompt web access location, or null when that
            // parameter is missing or empty; for example, "/prompts" gives "/prompts/Sets" on
            // Linux.
            var webAccessPath = _phoneSystemAccessor.GetParameterValue("PROMPT_WEBACCESS_URL");
            if (!string.IsNullOrEmpty(webAccessPath))
                return Path.Combine(webAccessPath, "Sets");

            return null;
        }
    }
    public string HasMultiFirmwares => _phoneSystemAccessor.GetParameterValue("IPPHONE_MULTI_FIRMWARES");

    public string UpdateNotificationData
    {
        get => _phoneSystemAccessor.GetParameterValue("UPDATE_NOTIFICATION_DATA");
        set => _phoneSystemAccessor.SetParameter("UPDATE_NOTIFICATION_DATA", value);
    }

    public string MyPhoneVersion
    {
        get => _phoneSystemAccessor.GetParameterValue("MYPHONEVERSION");
        set => _phoneSystemAccessor.SetParameter("MYPHONEVERSION", value);
    }

    public string WebclientVersion
    {
        get => _phoneSystemAccessor.GetParameterValue("WEBCLIENT_VERSION");
        set => _phoneSystemAccessor.SetParameter("WEBCLIENT_VERSION", value);
    }

    public string NewUpdatesAvailableNotification => _phoneSystemAccessor.GetParameterValue(ParameterDefinitions.NewUpdatesAvailableNotification.Name);

    /// <summary>
    /// Yields null instead of throwing when the parameter is missing or is not a version string;
    /// for example, "18.0.3" parses to 18.0.3.
    /// </summary>
    public Version PbxVersion => Version.TryParse(_phoneSystemAccessor.GetParameterValue("VERSION"), out var version) ? version : null;

    public string DownloadTimeout => _phoneSystemAccessor.GetParameterValue(ParameterDefinitions.DownloadTimeout.Name);

    /// <summary>
    /// A new Uri is built on each read, so a malformed downloads URL throws here rather than at
    /// construction.
    /// </summary>
    public Uri DefaultUri => new Uri(_phoneSystemAccessor.DownloadsUrl());

    public string DebianVersionMoniker
    {
        get
        {
            // Off Linux the moniker is empty. On Linux the Debian release file is read, and that
            // read throws if the file is absent.
            if (!_runtimeInformationService.IsOSPlatform(OSPlatform.Linux))
            {
                return string.Empty;
            }

            string debianVersion = File.ReadAllText(OsPaths.Of("/etc/debian_version"));
            string debVersion = "unknown";
            // Only the leading characters are checked, so "12.5" gives bookworm, "10.13" gives
            // buster and any other release gives unknown.
            if (debianVersion.StartsWith("12", StringComparison.Ordinal))
            {
                debVersion = "bookworm";
            }
            else if (debianVersion.StartsWith("10", StringComparison.Ordinal))
            {
                debVersion = "buster";
            }

            return debVersion;
        }
    }

    public string ProvisionigPath =>_phoneSystemAccessor.GetProvisioningPath();
    public string SipDomain =>_phoneSystemAccessor.GetParameterValue("SIPDOMAIN");
    public string PbxErrorMail => _BRIVOLIA.Mail.MailTemplateFuncs.GetAdminEmails(_phoneSystemAccessor);

    public void WritePromptsToDb(string setInfoPath)
    {
        // Whatever the prompt write returns, if anything, is disposed at once and not handed back.
        PromptsUtilites.WritePromptsToDb(setInfoPath)?.Dispose();
    }

    public bool IsOSPlatform(OSPlatform osPlatform)
    {
        return _runtimeInformationService.IsOSPlatform(osPlatform);
    }

    public void StartPhonesystemInstalling()
    {
        _phoneSystemAccessor.SetParameter("INSTALLING", "Installing");
    }

    public void StopPhonesystemInstalling()
    {
        _phoneSystemAccessor.DeleteParameter("INSTALLING");
    }

    public bool IsPhonesystemInstalling()
    {
        // Only presence matters: Start stores a fixed value and Stop deletes the parameter, so any
        // non-null value reports an install in progress.
        return _phoneSystemAccessor.GetParameterValue("INSTALLING") != null;
    }

    public string LinuxUpdateLogPath => OsPaths.Of("/var/lib/3cxpbx/Data/Logs/Update.log");

    public int Hotfix
    {
        // A missing or non-integer value reads as -1. The setter writes invariant-culture digits
        // so the getter can parse them back; for example, 12 is stored as "12".
        get => this._phoneSystemAccessor.GetParameterValue("HOTFIX") is { } hotfixStr && int.TryParse(hotfixStr, out var hotfix) ? hotfix : -1;
        set => this._phoneSystemAccessor.SetParameter("HOTFIX", value.ToString(CultureInfo.InvariantCulture));
    }

    public int HotfixInstalling
    {
        // Uses the same -1 fallback and invariant formatting as Hotfix, but under its own
        // parameter.
        get => this._phoneSystemAccessor.GetParameterValue("HOTFIX_INSTALLING") is { } hotfixStr && int.TryParse(hotfixStr, out var hotfix) ? hotfix : -1;
        set => this._phoneSystemAccessor.SetParameter("HOTFIX_INSTALLING", value.ToString(CultureInfo.InvariantCulture));
    }

    public void PushSBC(int sbcid, string data, bool update)
    {
        _phoneSystemAccessor.PushSBC(sbcid, data, update);
    }

    public void NotifySipSertificatesUpdate()
    {
        // Raises a value-less update notification for the certificates parameter, the same signal
        // the certificate updater sends after it replaces its file.
        _phoneSystemAccessor.NotifyParameterUpdate("UPDATE_CERTIFICATES", null);
    }

    public string HttpFolder => Path.Combine(AppDataPath, "Data", "Http");
}
