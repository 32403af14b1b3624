/*
 * Applies first-time PBX configuration to a PhoneSystem object after installation: it writes
 * system parameters, ensures the default group, voicemail menu, PIN protect IVR, fax gateway and
 * conference gateway exist with numbers that fit the extension length, and derives country dialing
 * rules. SetupInitialParams is the public entry point and calls the private helpers in a fixed
 * order, so later steps such as SetupCountry overwrite parameters written earlier. Most writes go
 * through SetParameter, which creates missing parameters and skips unchanged ones. The optional
 * prompt set flows from ApplyPromptSet through DownloadAndUnzipAsync into WritePromptsToDb.
 */
using Autofac;
using ExtensionUtils;
using GenericUtilsNet;
using GenericUtilsNet.Directories;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;

namespace PostInstall;

public class InitialPbxSetup
{
    /// <summary>
    /// Injected logger used for step-by-step tracing of every parameter write.
    /// </summary>
    ILogger<InitialPbxSetup> _logger;

    /// <summary>
    /// Factory supplying the HttpClient instances for the prompt set catalog and archive downloads.
    /// </summary>
    IHttpClientFactory _httpClientFactory;

    public InitialPbxSetup(ILogger<InitialPbxSetup> logger, IHttpClientFactory httpClientFactory)
    {
        _logger = logger;

        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Writes one parameter with logging, creating it with type String and the definition's
    /// description when it does not exist yet; an existing parameter only has its value replaced.
    /// The mail server password is masked as "***" in every log line.
    /// </summary>
    void SetParameter(PhoneSystem root, IParameterObj parameter, string value, bool skipUpdateIfExists = false)
    {
        var isSecret = parameter.Name == ParameterDefinitions.MailSvPass.Name;

        _logger.LogInformation("SetParameter. name= `{Name}`, desc= `{Description}`, value= `{Value}`, skipUpdateIfExists= `{Skip}`", parameter.Name, parameter.Description, isSecret ? "***" : value, skipUpdateIfExists);

        var cValue = root.GetParameterValue(parameter.Name);

        if (cValue == null)
        {
            _logger.LogInformation("Parameter not exists");

            root.SetParameter(parameter.Name, value, SOLLAVEX.Configuration.ParameterType.String, parameter.Description);
            return;
        }

        _logger.LogInformation("Old parameter value = `{Value}`", isSecret ? "***" : cValue);

        // The non-short-circuit '|' evaluates both operands, but the outcome is the same: an
        // identical value (ordinal, case-sensitive) or skipUpdateIfExists set leaves the stored
        // value untouched.
        if (cValue.Equals(value) | skipUpdateIfExists)
        {
            _logger.LogInformation("Skip updating parameter");
            return;
        }

        // This overload only changes the value, so the type and description set at creation are
        // kept.
        root.SetParameter(parameter.Name, value);
    }

    /// <summary>
    /// Puts every non-hotdesking extension that belongs to no group into the "__DEFAULT__" group,
    /// creating that group first if it is not found.
    /// </summary>
    public static void UpdateDefaultGroup(Tenant tenant)
    {
        var defGroup = PhoneSystem.Root.GetGroupByName("__DEFAULT__") ?? GroupHelper.CreateGroup(PhoneSystem.Root, "__DEFAULT__");

        // Each new member is tagged with the role string built from the "users" rights descriptor.
        var newmembersrole = new CommonRightsCache.RightsDescriptor("users").ToString();
       
        using var extensions = PhoneSystem.Root.GetExtensions().GetDisposer(x => !x.IsHotdesking());
        // The dictionary maps each group-less extension, cast to DN, to that role string, which is
        // the shape UpsertMembers takes.
        var groupMembers = extensions.Extract(x => x.GroupMembership.Length == 0).Select(x => new { dn = (DN)x, tag = newmembersrole }).ToDictionary(x => x.dn, x => x.tag);
   
        // Saves only when the group has ID 0 or there are members to add, so a rerun with an
        // existing group and no unassigned extensions writes nothing.
        if (defGroup.ID == 0 || groupMembers.Count != 0)
        {
            defGroup.SetProperty("ALLOW_LAN_ONLY", "1");

            defGroup.UpsertMembers(groupMembers);

            defGroup.Save();
        }
    }

    /// <summary>
    /// Stores the global time zone id and offset as parameters and passes both on to the phone
    /// templates. A null id skips everything; an empty offset is looked up from the id first.
    /// </summary>
    private void SetTimeZones(PhoneSystem root, IPhoneTemplates templatesFactory, string timeZoneId, string timeZoneOffset)
    {
        _logger.LogInformation("SetTimeZones. timeZoneId = `{Id}`, timezoneOffset = `{Offset}`", timeZoneId, timeZoneOffset);

        if (timeZoneId == null)
        {
            _logger.LogInformation("TimezoneId == null");
            return;
        }

        if (string.IsNullOrEmpty(timeZoneOffset))
        {
            _logger.LogInformation("timezone is empty. Trying to find timezone by id");

            var timeZone = Timezones.GetTimezone(timeZoneId);

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Found timezone: `{Data}`", JsonConvert.SerializeObject(timeZone, Formatting.Indented));
            }

            // When the id is unknown or has no offset, the offset falls back to an empty string
            // instead of null.
            timeZoneOffset = timeZone == null ? string.Empty : timeZone.Offset ?? string.Empty;

            _logger.LogInformation("Using timezoneOffset = `{Value}`", timeZoneOffset);
        }

        // Both parameters are written before the templates are updated, so the templates and the
        // parameters end up with the same pair of values.
        root.SetParameter("TIMEZONE_GLOBAL_ID", timeZoneId);
        root.SetParameter("TIMEZONE_GLOBAL_ZONE", timeZoneOffset);

        templatesFactory.SetTimezone(root, timeZoneId, timeZoneOffset);

        _logger.LogInformation("SetTimeZones completed.");
    }

    private static void CreateHolidayIVR(PhoneSystem root)
    {
        using (var ivrs = root.GetIVRs().GetDisposer())
        {
            if (ivrs.Any(ivr => ivr.GetPropertyValue("ENABLE_HOLIDAYSERVICEIVR") != null))
            {
                return;
            }
        }

        using var tenant = root.GetTenant();

        using var ivr = tenant.CreateIVR("HOL");

        ivr.Name = "Out of office IVR";
        ivr.PromptFilename = "OfficeClosed.wav";
        ivr.Timeout = 1;
        ivr.TimeoutForwardType = IVRForwardType.DoNothings;
        ivr.Forwards = Array.Empty<IVRForward>();
        ivr.SetProperty("ENABLE_HOLIDAYSERVICEIVR", "1", PropertyType.String, "Specifies if this Ivr has Holiday Service enabled");
        ivr.SetProperty("ALLOW_LAN_ONLY", "1", PropertyType.String, "Blocks an extension from being registered outside the network");
        ivr.Save();
    }

    /// <summary>
    /// Ensures exactly one IVR carries the PINPROTECTIONIVR property and that its number has
    /// extensionNumberLenght digits, built from sevens; for a length of 3 the template is "777".
    /// </summary>
    private static void CreatePinProtectIVR(PhoneSystem root, int extensionNumberLenght)
    {
        using (var ivrs = root.GetIVRs().GetDisposer())
        {
            foreach (var ivr in ivrs)
            {
                // Only the first marked IVR is considered; the method returns after it whether or
                // not it needed renumbering.
                if (ivr.GetPropertyValue("PINPROTECTIONIVR") is not null)
                {
                    if (ivr.Number.Length != extensionNumberLenght)
                    {
                        // A wrong-length number is replaced directly with the all-sevens number,
                        // and the protection, dial-through and LAN-only properties are written
                        // again before saving.
                        ivr.Number = new string('7', extensionNumberLenght);

                        ivr.SetProperty("PINPROTECTIONIVR", "1", PropertyType.String, "PIN protect IVR");
                        ivr.SetProperty("DIRECT_FROM_IVR", "0", PropertyType.String, "DIRECT_FROM_IVR");
                        ivr.SetProperty("ALLOW_LAN_ONLY", "1", PropertyType.String, "Blocks an extension from being registered outside the network");
                        ivr.SetProperty("DONT_SHOW_EXT_IN_PHBK", "1");

                        ivr.Save();
                    }

                    return;
                }
            }
        }

        using var rt = root.GetTenant();

        var extNo = new string('7', extensionNumberLenght);

        // A new IVR takes its number from ObjectModelUtilities.GetNextAvDnNo, seeded with the
        // all-sevens template.
        using var pinProtectIVR = rt.CreateIVR(ObjectModelUtilities.GetNextAvDnNo(rt, extNo));

        pinProtectIVR.Name = "PIN Protect IVR";
        pinProtectIVR.PromptFilename = " ";
        pinProtectIVR.Forwards = Array.Empty<IVRForward>();
        pinProtectIVR.SetProperty("PINPROTECTIONIVR", "1", PropertyType.String, "PIN protect IVR");
        pinProtectIVR.SetProperty("DIRECT_FROM_IVR", "0", PropertyType.String, "DIRECT_FROM_IVR");
        pinProtectIVR.SetProperty("ALLOW_LAN_ONLY", "1", PropertyType.String, "Blocks an extension from being registered outside the network");
        pinProtectIVR.SetProperty("DONT_SHOW_EXT_IN_PHBK", "1");

        pinProtectIVR.Save();
    }

    /// <summary>
    /// Derives country parameters from the wizard settings: country name, country code,
    /// international prefix, the list of blocked destination codes, download URL, STUN server and
    /// web meeting zone. On a backup restore, values already stored for the blocked codes and the
    /// meeting zone take precedence over country defaults.
    /// </summary>
    private void SetupCountry(ManagementConsoleWizardSettings settings, PhoneSystem root, bool backupRestore)
    {
        _logger.LogInformation("SetupCountry started. BackupRestore = `{Value}`", backupRestore);

        Country country = null;

        if (settings.CountryName != null)
        {
            SetParameter(root, ParameterDefinitions.CountryIndexName, settings.CountryName);

            country = Countries.GetCountry(settings.CountryName);
        }

        // Because the last fallback is an empty string, CountryCode is never null after this line,
        // so the parameter below is always written, even as "" when no country was resolved.
        settings.CountryCode ??= country?.CountryCode ?? string.Empty;

        if (settings.CountryCode != null)
        {
            SetParameter(root, ParameterDefinitions.CountryCode, settings.CountryCode);
        }

        settings.CountryExitCode ??= country?.ExitCode ?? string.Empty;

        if (settings.CountryExitCode != null)
        {
            SetParameter(root, ParameterDefinitions.InternationalPrefix, settings.CountryExitCode);
        }

        // Only on a backup restore with no value supplied does the stored blocked-codes parameter
        // get reused; a blank stored value leaves the setting null so it is rebuilt below.
        if (settings.NotAllowedCountryCodes == null & backupRestore)
        {
            _logger.LogInformation("settings.NotAllowedCountryCodes is null, try to use value from backup");

            var cValue = root.GetParameterValue(ParameterDefinitions.NotAllowedCountryCodes.Name);

            if (!string.IsNullOrWhiteSpace(cValue))
            {
                settings.NotAllowedCountryCodes = cValue;

                _logger.LogInformation("Use NotAllowedCountryCodes from backup. NotAllowedCountryCodes = `{Value}`",
                    settings.NotAllowedCountryCodes);
            }
            else
            {
                _logger.LogInformation("NotAllowedCountryCodes is empty in backup. Value = `{Value}`", cValue);
            }
        }

        if (settings.NotAllowedCountryCodes == null)
        {
            string[] currentCountryCodes = Array.Empty<string>();

            if (country != null)
            {
                // The country's main code and its additional codes are merged and deduplicated so
                // none of them is blocked.
                currentCountryCodes = new[] { country.CountryCode }.Union(country.CountryCodes).Distinct().ToArray();
            }

            var notAllowedCodes = Countries.GetAllCodes().Except(currentCountryCodes).ToArray();

            // Each remaining code is prefixed with the exit code; with exit code "00" and codes
            // "44" and "49" the result is "0044, 0049". With no country, the null exit code yields
            // bare codes such as "44, 49".
            settings.NotAllowedCountryCodes = string.Join(", ", notAllowedCodes.Select(c => country?.ExitCode + c));
        }

        // By this point the value has been supplied, restored or rebuilt, so this branch runs on
        // every call.
        if (settings.NotAllowedCountryCodes != null)
        {
            SetParameter(root, ParameterDefinitions.NotAllowedCountryCodes, settings.NotAllowedCountryCodes);

            _logger.LogInformation("Adjusting country codes, intPrefix = `{Value}`", settings.CountryExitCode);

            // After the parameter is stored, CountryExitCodeConverter.RefreshCountryCodes reworks
            // the stored list, which is why its new value is logged again.
            CountryExitCodeConverter.RefreshCountryCodes(root);

            _logger.LogInformation("Country exit codes ajusted, new value: `{Value}`", root.GetParameterValue(ParameterDefinitions.NotAllowedCountryCodes.Name));
        }

        if (country != null)
        {
            if (!string.IsNullOrEmpty(country.DownloadUrl) && country.DownloadUrl != "undefined")
            {
                if (country.DownloadUrl.StartsWith("http", StringComparison.Ordinal))
                {
                    SetParameter(root, ParameterDefinitions.DownloadsUrl, country.DownloadUrl);
                }
                else
                {
                    SetParameter(root, ParameterDefinitions.DownloadsUrl, "https://" + country.DownloadUrl + "/downloads/v200");
                }
            }

            // Empty values and the literal "undefined" are treated as absent for both the download
            // URL and the STUN server.
            if (!string.IsNullOrEmpty(country.StunServer) && country.StunServer != "undefined")
            {
                SetParameter(root, ParameterDefinitions.StunServer, country.StunServer);
            }

            string cVallue = null;

            if (backupRestore)
            {
                cVallue = root.GetParameterValue(ParameterDefinitions.WebMeetingZone.Name);
            }

            // A restored meeting zone that is not blank is kept; otherwise the country's zone is
            // written if it has one.
            if (string.IsNullOrWhiteSpace(cVallue) && !string.IsNullOrEmpty(country.WebMeetingZone))
            {
                SetParameter(root, ParameterDefinitions.WebMeetingZone, country.WebMeetingZone);
            }
        }

        _logger.LogInformation("SetupCountry completed");
    }

    /// <summary>
    /// Installs a prompt set named by element name or language id from the online catalog, unless a
    /// prompt set with that folder already exists. Every failure, including no matching element, is
    /// logged and swallowed so setup continues.
    /// </summary>
    private async Task ApplyPromptSet(string promptSetNameOrId)
    {
        try
        {
            XDocument promptsDoc;
            using (var client = _httpClientFactory.CreateClient())
            {
                var str = await client
                      .GetStringAsync(InstallConfig.Online("https://downloads.example/downloads/v200/templates/promptsets/promptsets.xml"))
                      .ConfigureAwait(false);

                promptsDoc = SafeXDocument.Parse(str);
            }

            // First throws when nothing matches; an element without a languageid attribute also
            // throws on .Value here. Both land in the catch below.
            var promptSetEl = promptsDoc.Root.Elements()
                                        .First(e => e.Name.LocalName == promptSetNameOrId
                                                 || e.Attribute("languageid").Value == promptSetNameOrId);

            var promptSetId = promptSetEl.Attribute("languageid").Value;


            using (var promptSets = PhoneSystem.Root.GetPromptSets().GetDisposer())
            {
                // Existing prompt sets are matched by Folder against the language id, so a set
                // already installed is never downloaded again.
                if (promptSets.FirstOrDefault(pSet => pSet.Folder == promptSetId) != null)
                {
                    return;
                }
            }


            var promptsSetArchiveUri = promptSetEl.Attribute("download").Value;

            // An empty result means the archive held no setinfo.xml, and nothing is written to the
            // database.
            var outputPath = await DownloadAndUnzipAsync(new Uri(promptsSetArchiveUri));

            if (!string.IsNullOrEmpty(outputPath))
            {
                WritePromptsToDb(outputPath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogInformation(ex, "Error configuring promptsets");
        }
    }

    /// <summary>
    /// Registers the extracted prompt set from its setinfo.xml path and, when install is true,
    /// makes it the active prompt set; a null result from PromptsUtilites.WritePromptsToDb ends the
    /// method without changes.
    /// </summary>
    private static void WritePromptsToDb(string path, bool install = true)
    {
        using var promptSet = PromptsUtilites.WritePromptsToDb(path);

        if (promptSet is null)
        {
            return;
        }

        if (install)
        {
            PromptsUtilites.ActivePromptSet = promptSet;
        }
    }

    /// <summary>
    /// Root directory for extracted prompt sets: the "Sets" folder under the PROMPT_WEBACCESS_URL
    /// parameter value, or null when that parameter is empty.
    /// </summary>
    private static string PromptsSet
    {
        get
        {
            var urlRoot = PhoneSystem.Root.GetParameterValue("PROMPT_WEBACCESS_URL");

            return string.IsNullOrEmpty(urlRoot) ? null : Path.Combine(urlRoot, "Sets");
        }
    }

    /// <summary>
    /// Downloads a zip archive and extracts it under PromptsSet, keeping each entry's folder
    /// structure. Returns the full path of the last extracted file whose name ends with
    /// "setinfo.xml", or an empty string when there is none.
    /// </summary>
    private async Task<string> DownloadAndUnzipAsync(Uri requestUri)
    {
        using var httpClient = _httpClientFactory.CreateClient();

        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);

        using var response = await httpClient.SendAsync(request);

        using var contentStream = await response.Content.ReadAsStreamAsync();

        using var zipIn = new ZipArchive(contentStream, ZipArchiveMode.Read);

        string promptsPath = "";

        foreach (var zipEntry in zipIn.Entries)
        {
            // Entries with an empty Name are directory entries in ZipArchive; their folders are
            // created when the files inside them are extracted.
            if (zipEntry.Name == string.Empty)
            {
                continue;
            }

            try
            {
                // The entry's folder is resolved to an absolute path so that ".." segments are
                // applied before the containment check.
                var outputDirPath = Path.GetFullPath(Path.Combine(PromptsSet, Path.GetDirectoryName(zipEntry.FullName)));

                var relativeDirPath = Path.GetRelativePath(Path.GetFullPath(PromptsSet), outputDirPath);

                // Entries whose folder resolves outside the root are skipped; for example
                // "../x/a.wav" gives a relative path starting with "..", so it is not extracted.
                if (Path.IsPathRooted(relativeDirPath) || relativeDirPath == ".." || relativeDirPath.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                {
                    continue;
                }

                if (!Directory.Exists(outputDirPath))
                {
                    Directory.CreateDirectory(outputDirPath);
                }

                var outputPath = Path.Combine(outputDirPath, Path.GetFileName(zipEntry.Name));

                // The file keeps only its own name and is written into the checked folder.
                await Utilities.WriteFileAsync(zipEntry.Open(), outputPath);

                if (zipEntry.Name.EndsWith("setinfo.xml", StringComparison.OrdinalIgnoreCase))
                {
                    promptsPath = outputPath;
                }
            }
            catch
            {
                throw;
            }
        }

        return promptsPath;
    }

    /// <summary>
    /// Runs the whole initial configuration from the wizard settings. The order matters: US country
    /// defaults are written before SetupCountry so they are overwritten when settings provide
    /// values, and the extension length drives the numbers of the PIN IVR, the fax gateway and the
    /// conference gateway.
    /// </summary>
    public void SetupInitialParams(SetupSettings fullSettings, PhoneSystem root, IPhoneTemplates templatesFactory, SetupExecutionResult result)
    {
        var settings = fullSettings.SetupConfig.ManagementConsoleWizardSettings;

        if (_logger.IsEnabled(LogLevel.Information))
        {
            // The settings are logged as JSON with the SMTP password property removed.
            var settingsData = JObject.FromObject(settings);
            settingsData.Remove(nameof(settings.SmtpPassword));
            _logger.LogInformation("SetupInitialParams: `{Data}`", settingsData.ToString(Formatting.Indented));
        }

        // Passing true means chat logging is set to "0" only when the parameter does not exist
        // yet; an existing choice is kept.
        SetParameter(root, ParameterDefinitions.EnableChatLogs, "0", true);

        SetParameter(root, ParameterDefinitions.ExtNoLength, settings.ExtensionLength.ToString(CultureInfo.InvariantCulture));

        var setErrorCode = true;

        // A new setup that already has a non-blank error-email list keeps it; every other case
        // rebuilds the list below.
        if (fullSettings.SetupType == SetupType.NewSetup && !string.IsNullOrWhiteSpace(root.GetParameterValue(ParameterDefinitions.EmailErrorCodes.Name)))
        {
            setErrorCode = false;
        }

        //1) Configure email settings
        if (setErrorCode)
        {
            var errorCodes = settings.AdminEmail;

            // The operator address is appended unless it already appears as a case-insensitive
            // substring; admin "a@x" and operator "b@x" give "a@x,b@x".
            if (!errorCodes.Contains(settings.OperatorExtensionEmailAddress, StringComparison.OrdinalIgnoreCase))
            {
                errorCodes += "," + settings.OperatorExtensionEmailAddress;
            }

            SetParameter(root, ParameterDefinitions.EmailErrorCodes, errorCodes);
        }

        _logger.LogInformation("Setup email settings");   

        var mailServer = settings.SmtpServer;

        // The default port follows the TLS flag, and a "host:port" value below replaces it;
        // "smtp.example:2525" yields server "smtp.example" and port "2525".
        var mailPort = settings.SmtpEnableSsl ? "587" : "25";

        var mailServerType = settings.SmtpServerSettings?.Name ?? "Custom";

        // A PBX edition license key forces the mail server type to "BRIVOLIA" whatever the
        // settings name.
        if (fullSettings.IsPbxEditionLicenseKey)
        {
            mailServerType = "BRIVOLIA";
        }

        SetParameter(root, ParameterDefinitions.MailServerType, mailServerType);

        SetParameter(root, ParameterDefinitions.IcsPutAttendee, "0");

        var instAllowModify = true;

        _logger.LogInformation("INST_ALLOW_MODIFY = `{Value}`", instAllowModify);

        // The SMTP parameters, including credentials and the TLS flag, are written only when a
        // mail server is given.
        if (!String.IsNullOrEmpty(mailServer))
        {
            var arr = settings.SmtpServer.Split(':', StringSplitOptions.RemoveEmptyEntries);

            if (arr.Length > 1)
            {
                mailServer = arr[0];
                mailPort = arr[1];
            }

            SetParameter(root, ParameterDefinitions.MailServer, mailServer);
            SetParameter(root, ParameterDefinitions.MailPort, mailPort);
            SetParameter(root, ParameterDefinitions.ReplyAddr, settings.SmtpReplyToAddress);
            SetParameter(root, ParameterDefinitions.MailSvUser, settings.SmtpUserName);
            SetParameter(root, ParameterDefinitions.MailSvPass, settings.SmtpPassword);
            SetParameter(root, ParameterDefinitions.MailSrvTls, settings.SmtpEnableSsl.ToString());
        }

        _logger.LogInformation("Creating default group");

        using var tenant = root.GetTenant();

        UpdateDefaultGroup(tenant);

        SetParameter(root, ParameterDefinitions.OperatorExt, settings.OperatorExtension);

        _logger.LogInformation("Creating Voicemail");

        // Only the first special menu is treated as voicemail: it is created with the configured
        // number when missing, or renumbered and marked LAN-only when its number differs.
        using (var voicemail = root.GetSpecialMenus().ExtractFirstOrDefault())
        {
            if (voicemail is null)
            {
                using var newVoicemail = tenant.CreateSpecialMenu(settings.VoicemailExtension);
                newVoicemail.SetProperty("ALLOW_LAN_ONLY", "1");
                newVoicemail.Save();
            }
            else
            {
                if (voicemail.Number != settings.VoicemailExtension)
                {
                    voicemail.Number = settings.VoicemailExtension;
                    voicemail.SetProperty("ALLOW_LAN_ONLY", "1");
                    voicemail.Save();
                }
            }
        }

        root.SetParameter("SYSTEM_LANGUAGE_OVERRIDE", settings.SystemLanguage);
        // These US defaults are overwritten by SetupCountry below; the country code is always
        // rewritten there, but the country name stays "United States" when settings have no
        // country name.
        SetParameter(root, ParameterDefinitions.CountryCode, "1");
        SetParameter(root, ParameterDefinitions.CountryIndexName, "United States");
        SetParameter(root, ParameterDefinitions.RemoveCountryCode, "1");

        SetTimeZones(root, templatesFactory, settings.TimezoneId, settings.TimezoneOffset);
        CreatePinProtectIVR(root, settings.ExtensionLength);

        var faxOverEmailGatewayDN = root.GetParameterValue(ParameterDefinitions.FaxOverEmailGateway.Name);

        // The fax gateway number is all eights at the configured length, for example "8888" for
        // length 4.
        var extTemplateNo = new string('8', settings.ExtensionLength);

        FaxExtension faxOverEmailDn = null;
        if (!string.IsNullOrEmpty(faxOverEmailGatewayDN))
        {
            // A stored number that does not resolve to a FaxExtension is treated as no gateway,
            // and a new one is created.
            faxOverEmailDn = root.GetDNByNumber(faxOverEmailGatewayDN) as FaxExtension;
        }

        //Create fax extension if not exists
        if (faxOverEmailDn == null)
        {
            // A new gateway gets a fresh auth id and password, and its number is recorded in the
            // gateway parameter so later runs find it.
            faxOverEmailDn = tenant.CreateFaxExtension(extTemplateNo);

            faxOverEmailDn.AuthID = PasswordGenerator.DefaultAuthId();
            faxOverEmailDn.Number = extTemplateNo;
            faxOverEmailDn.AuthPassword = PasswordGenerator.DefaultPassword();
            faxOverEmailDn.SetProperty("ALLOW_LAN_ONLY", "1");
            faxOverEmailDn.Save();

            SetParameter(root, ParameterDefinitions.FaxOverEmailGateway, extTemplateNo);

        }
        else if (faxOverEmailDn.Number.Length != extTemplateNo.Length)
        {
            // A gateway whose number length no longer fits is renumbered with a new auth id while
            // its password is kept.
            faxOverEmailDn.AuthID = PasswordGenerator.DefaultAuthId();
            faxOverEmailDn.Number = extTemplateNo;
            faxOverEmailDn.SetProperty("ALLOW_LAN_ONLY", "1");
            faxOverEmailDn.Save();

            SetParameter(root, ParameterDefinitions.FaxOverEmailGateway, extTemplateNo);
        }

        faxOverEmailDn?.Dispose();

        using (var tempConfList = root.GetConferencePlaceExtensions().GetDisposer())
        {
            var confGateway = tempConfList.FirstOrDefault(x => x.IsGateway);

            // The conference gateway template is "7" followed by zeros, for example "700" for
            // length 3; a length of 0 makes the zero count negative and new string throws.
            extTemplateNo = "7" + new string('0', settings.ExtensionLength - 1);

            if (confGateway is null)
            {
                confGateway = tenant.CreateConferencePlaceExtension(extTemplateNo);

                confGateway.IsGateway = true;
                confGateway.SetProperty("ALLOW_LAN_ONLY", "1");
                confGateway.Save();
            }
            else if (confGateway.Number.Length != settings.ExtensionLength)
            {
                confGateway.Number = extTemplateNo;
                confGateway.SetProperty("ALLOW_LAN_ONLY", "1");
                confGateway.Save();
            }

            // The dial code is the gateway's final number plus "*", such as "700*", whether it was
            // created, renumbered or left as found.
            extTemplateNo = confGateway.Number + "*";
        }


        if (root.GetParameterValue("DIALCODECONFGATEWAY") != extTemplateNo)
        {
            SetParameter(root, new StringParameterObj("DIALCODECONFGATEWAY", "Dial code to access conference gateway service"), extTemplateNo);
        }

        // The IVR direct-dial pattern accepts exactly ExtensionLength digits, such as "[0-9]{3}".
        SetParameter(root, new StringParameterObj("IVR_DIRECT_DIALING_GRAMMAR", ""), "[0-9]{" + settings.ExtensionLength.ToString() + "}");

        // Runs after the US defaults above so the country derived from settings replaces them.
        SetupCountry(settings, root, fullSettings.SetupType == SetupType.BackupRestore);

        _logger.LogInformation("SetupInitialParams");

        if (!string.IsNullOrEmpty(settings.PromptSetNodeName))
        {
            // Blocks until the download finishes; ApplyPromptSet handles its own errors, so this
            // wait does not fail setup on a download problem.
            ApplyPromptSet(settings.PromptSetNodeName).Wait();
        }

        _logger.LogInformation(
            "Configuring certificate refresh before expired `{Value}` days",
            settings.RegenerateCertificateExpiredInDays);

        // Numeric values are written as invariant-culture strings, while the IntParameterObj
        // carries the default used for the parameter definition.
        SetParameter(root, new IntParameterObj("REGENERATE_CERTIFICATE_EXPIRED_IN_DAYS", string.Empty, settings.RegenerateCertificateExpiredInDays), settings.RegenerateCertificateExpiredInDays.ToString(CultureInfo.InvariantCulture));
        SetParameter(root, new IntParameterObj("SIPPORT", "Sip Port", 5060), fullSettings.NetworkSettings.SipPort.ToString(CultureInfo.InvariantCulture));
        SetParameter(root, new IntParameterObj("TNL_CLIENT_LISTEN_PORT", string.Empty, 5090), fullSettings.NetworkSettings.TunnelPort.ToString(CultureInfo.InvariantCulture));

        //(4527) Set up random password in place of static 'secret'
        if (fullSettings.SetupType != SetupType.NewSetup)
        {
            // Written directly on root, so the conference PIN is replaced with a new random value
            // on every non-new setup run, not only when it is missing.
            root.SetParameter("CONFERENCEEXTPIN", PasswordGenerator.GenerateRandomPassword(6, 6, PasswordGenerationOptions.AlsoDigits), SOLLAVEX.Configuration.ParameterType.String, "Password Pin number for authentication for new created conferences");
        }

        // The DNS helper flag is stored as "1" or "0" from the network settings.
        SetParameter(root, new StringParameterObj("ENABLE_DNS_HELPER", "Enable DNS helper", "1"), fullSettings.NetworkSettings.EnableDnsHelper ? "1" : "0");

        _logger.LogInformation("SetupInitialParams completed");
    }
}
