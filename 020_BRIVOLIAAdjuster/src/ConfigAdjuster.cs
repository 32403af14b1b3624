/*
 * Brings a phone system's stored configuration up to date after an update. The constructor reads
 * the running version and the stored starting version once. AdjustAll then calls a fixed sequence
 * of steps. Most steps compare that starting version with a threshold and return at once when the
 * system started at or above it, so each change runs only for systems old enough to need it. A few
 * steps run on every start. Three database updates run in the background and are awaited at the
 * end. ADJUST_FROM_VERSION is advanced only after everything completes, so a later start with the
 * same running version skips the whole version-gated part.
 */
using Graph.Access.Configuration;
using Integration.Microsoft365.Extensions;
using ExtensionUtils;
using ExtensionUtils.Passwords;
using GenericUtilsNet;
using GenericUtilsNet.Directories;
using IniParser.Model;
using LoggerNet;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using QuareZa;
using Version = System.Version;

namespace _BRIVOLIA.Adjuster
{
    using Extension = SOLLAVEX.Configuration.Extension;
    using ParameterType = SOLLAVEX.Configuration.ParameterType;

    /// <summary>
    /// Holds the two versions and the handles every step shares. Both versions are fixed at
    /// construction, so one instance serves one pass of AdjustAll.
    /// </summary>
    public class ConfigAdjuster
    {
        /// <summary>
        /// Maps each legacy per-group routing property to a setter on the group's time-based
        /// routing; AdjustGroupRouting applies the setter to the stored string and then deletes the
        /// property. Prompt keys copy the text, with null becoming an empty string. DISABLE keys
        /// invert a flag, so only the exact value "1" disables a prompt; any other value, null
        /// included, leaves it enabled. OPERATOR keys parse a destination.
        /// </summary>
        private static readonly Dictionary<string, Action<Group, string>> groupPropertiesConversion
            = new Dictionary<string, Action<Group, string>>
            {
                { "OPENEDHOURS_PROMPT", (g, theValue) => g.OfficeHoursRoutePrompt = theValue  ?? "" },
                { "BREAKTIME_PROMPT", (g, theValue) => g.BreakTimeRoutePrompt = theValue ?? "" },
                { "CLOSEDTIME_PROMPT", (g, theValue) => g.OutOfOfficeHoursRoutePrompt = theValue ?? "" },
                { "HOLIDAY_PROMPT", (g, theValue) => g.HolidaysRoutePrompt = theValue ?? "" },

                { "DISABLE_OPENEDHOURS_PROMPT", (g, theValue) => g.OfficeHoursRoutePromptEnabled = theValue != "1" },
                { "DISABLE_BREAKTIME_PROMPT", (g,theValue) => g.BreakTimeRoutePromptEnabled = theValue != "1"},
                { "DISABLE_CLOSEDHOURS_PROMPT", (g, theValue) => g.OutOfOfficeHoursRoutePromptEnabled = theValue != "1" },
                { "DISABLE_HOLIDAY_PROMPT", (g, theValue) => g.HolidaysRoutePromptEnabled = theValue != "1" },

                {
                    "OPENEDHOURS_OPERATOR", (g, theValue) =>
                    {
                        // A value that DestinationStruct.TryParse rejects leaves the route at a
                        // DestinationType.None destination instead of throwing.
                        g.OfficeHoursRoute = DestinationStruct.TryParse(theValue, out var result)
                            ? result
                            : new DestinationStruct(DestinationType.None, null);
                    }
                },

                {
                    "BREAKTIME_OPERATOR", (g, theValue) =>
                    {
                        g.BreakTimeRoute = DestinationStruct.TryParse(theValue, out var result)
                            ? result
                            : new DestinationStruct(DestinationType.None, null);
                    }
                },

                {
                    "CLOSEDTIME_OPERATOR", (g, theValue) =>
                    {
                        g.OutOfOfficeHoursRoute = DestinationStruct.TryParse(theValue, out var result)
                            ? result
                            : new DestinationStruct(DestinationType.None, null);
                    }
                },

                {
                
                    "HOLIDAYTIME_OPERATOR", (g, theValue) =>
                    {
                        g.HolidaysRoute = DestinationStruct.TryParse(theValue, out var result)
                            ? result
                            : new DestinationStruct(DestinationType.None);
                    }
                },
            };
        /// <summary>
        /// Starting version of this pass. Every threshold check compares against it, so a step that
        /// returns on _adjustFrom &gt;= X never repeats work a system started at X already has.
        /// </summary>
        private readonly Version _adjustFrom;
        /// <summary>
        /// Running version, taken from the VERSION parameter; written to ADJUST_FROM_VERSION when a
        /// pass completes.
        /// </summary>
        private readonly Version _current;
        /// <summary>
        /// Database access used for the raw SQL updates; some of its tasks are started here and
        /// awaited later by AdjustAll.
        /// </summary>
        private readonly IDbOperationAsync _db;
        private readonly IPhoneSystem _phoneSystem;
        private readonly ILogger logger;
        /// <summary>
        /// Folder searched for the media server ini by AdjustMediaServerIni.
        /// </summary>
        private readonly string _configFolder;

        /// <summary>
        /// Uses the application data bin folder as the configuration folder and hands everything
        /// else to the full constructor.
        /// </summary>
        public ConfigAdjuster(
            IPhoneSystem phoneSystem,
            IDbOperationAsync db,
            ILogger logger
        ) : this(PathUtils.GetAppDataBinPath(), phoneSystem, db, logger)
        {
        }

        /// <summary>
        /// Both versions are parsed here. System.Version throws on a null or malformed string, so a
        /// bad VERSION value stops construction before any step can run.
        /// </summary>
        public ConfigAdjuster(
            string configFolder,
            IPhoneSystem phoneSystem,
            IDbOperationAsync db,
            ILogger logger
        )
        {
            this.logger = logger;
            _configFolder = configFolder;

            _phoneSystem = phoneSystem;
            _db = db;

            var t = _phoneSystem.GetRequiredParameterValue("VERSION");
            _current = new Version(t);

            var adjustFromStr = phoneSystem.GetParameterValue("ADJUST_FROM_VERSION");

            // An empty or missing ADJUST_FROM_VERSION is treated as 15.0.0.0. That value is at or
            // below every threshold in this class, so a system that has never been adjusted runs
            // every version-gated step.
            if (string.IsNullOrEmpty(adjustFromStr))
            {
                adjustFromStr = "15.0.0.0"; //latest version without adjustment
            }

            _adjustFrom = new Version(adjustFromStr);
        }

        /// <summary>
        /// The steps run in a fixed order. The first group runs on every start, even when the
        /// stored and running versions are equal; the rest run only after an update. An exception
        /// that escapes a step skips all later steps and the version update, so the whole pass runs
        /// again on the next start. Most steps catch and log their own errors, so they do not have
        /// this effect.
        /// </summary>
        public async Task AdjustAll(CancellationToken startCancel = default)
        {
            try
            {
                logger.LogInformation("Starting adjustments from version {From} to {To}", _adjustFrom, _current);

                // Licence reactivation runs first and handles its own errors, so a failed
                // activation never blocks the configuration steps.
                ReactivateLicense();

                var chats = new ChatAdjustments(_db, _phoneSystem, logger);
                // Started without awaiting, so it runs alongside the steps below; it is awaited
                // just before the version is recorded. It is the only step that receives the
                // cancellation token.
                var caTask = chats.AdjustChatConversations(startCancel);

                // Everything up to RemoveUnboundFiles runs on every start, but several of these
                // steps still check the starting version themselves and return early.
                AdjustMS365();
                AdjustGoogle();
                AdjustPasswords();
                AdjustConferenceKey();
                CreateWebMeetingBridge();
                CheckIvrs();
                AdjustForHosted();
                AdjustGlobalParameters();
                await chats.RemoveUnboundFiles();


                // Equal versions mean this release was already adjusted. Returning here leaves
                // ADJUST_FROM_VERSION and RESTORED_FROM_VERSION as they are.
                if (_current == _adjustFrom) return;

                // Must run before the two group-role steps. AdjustGroupRolesAlways takes a
                // favourites group's owner number from the group number after its first four
                // characters, and that matches the FGRP prefix set here.
                AdjustFavorites();
                AdjustSplitDns();
                AdjustGroupRolesAlways();
                AdjustGroupRoles();
                AdjustFriendlyNames();
                AdjustBridgeMasters();
                AdjustIcsAttendee();
                // Awaited at once, because it runs its own SQL update and then rewrites statistics
                // records in the same call.
                await AdjustRecordings();
                // Both are started here and awaited only at the end. Each returns an already
                // completed task when its version threshold is met.
                var taskRecParticipants = AdjustRecParticipants();
                var taskTsPolling = AdjustTsPolling();
                AdjustCustomParameters();
                AdjustHotelIvr();
                AdjustQueueManagers();
                AdjustQuickMeetings();
                AdjustCountryCodes();
                AdjustPhoneTemplates();
                AdjustPhoneDevices();
                AdjustDeskPhonePasswords();
                AdjustDidNumbers();
                AdjustMediaServerIni();
                AdjustQueueAlertIds();
                AdjustQueueStatuses();
                AdjustWebMeetings();
                AdjustHDRights();
                AdjustHostInTrunks();
                AdjustPortsInVoipProviders();
                AdjustDectDevices();
                AdjustGateways();
                AdjustAllowLanOnly();
                AdjustSharedParkings();
                AdjustSmsProviders();
                AdjustDnProperties();
                CleanupRulesAndDeleteHol();
                // Awaited inline, because its second statement depends on whether its first
                // inserted the default language list.
                await AdjustChatLanguages();
                await chats.CloseProxyChats();
                AdjustReports();
                AdjustTranscription();
                MigrateRemoteStorage();
                await AdjustCallHistory();
                AdjustPrimaryGroup();
                // Gets the starting version so the chat step can apply its own thresholds.
                await chats.UpdateChatParties(_adjustFrom);

                logger.LogInformation("Waiting for adjustments to finish..");

                // A fault in any background job is rethrown here and caught below, which skips
                // recording the new version.
                await taskTsPolling;
                await caTask;
                await taskRecParticipants;

                // Reached only when every step and background job finished without an escaping
                // exception; after this, a restart on the same version stops at the equality
                // check.
                _phoneSystem.SetParameter("ADJUST_FROM_VERSION", _current.ToString());
                _phoneSystem.DeleteParameter("RESTORED_FROM_VERSION");
            }
            catch (Exception ex)
            {
                // Logged and not rethrown, so the caller's start-up goes on even when adjustment
                // stopped part way.
                logger.LogException(ex);
            }
            finally
            {
                logger.LogInformation("All adjustments are finished");
            }
        }

        private void AdjustConferenceKey()
        {
            if (_adjustFrom >= new Version("20.0.5.8"))
                return;

            var v = _phoneSystem.GetParameter(ParameterDefinitions.WebMeetingApiKey);
            // An empty or missing key is left as it is.
            if (!string.IsNullOrEmpty(v))
            {
                _phoneSystem.SetParameter(ParameterDefinitions.WebMeetingApiKey, SecurityUtils.GetBasicAPIKeyHash(v));
            }
        }

        /// <summary>
        /// Rewrites only the host of the URL stored in the named parameter and writes the result
        /// back under the same name.
        /// </summary>
        private void UpdateParam(string name, string fqdn)
        {
            _phoneSystem.SetParameter(name,
                ChangeFqdnInUrl(_phoneSystem.GetParameterValue(name), fqdn));
        }
        private static string ChangeFqdnInUrl(string? url, string newHost)
        {
            if (string.IsNullOrEmpty(url)) return url;

            var uriBuilder = new UriBuilder(url)
            {
                Host = newHost
            };

            return uriBuilder.Uri.ToString();
        }

        /// <summary>
        /// For systems that started before 20.0.0.1134, points both SIP domains and the internal
        /// FQDN at the public FQDN. It then moves the plain and secure local web, client, reporter,
        /// provisioning and management links onto that host.
        /// </summary>
        private void AdjustSplitDns()
        {
            /* to 20.0.0.1134 */
            if (_adjustFrom >= new Version("20.0.0.1134"))
                return;

            // The value stored under PbxPublicIp is used as the host name for every setting below.
            var fqdn = _phoneSystem.GetRequiredParameterValue(ParameterDefinitions.PbxPublicIp.Name);

            _phoneSystem.SetParameter("SIPDOMAIN", fqdn);
            _phoneSystem.SetParameter("SIPDOMAIN2", fqdn);
            _phoneSystem.SetParameter("INST_ERPINTERNALFQDN", fqdn);

            UpdateParam("WEB_ROOT_LOCAL", fqdn);
            UpdateParam("WEB_ROOT_LOCAL_SEC", fqdn);
            UpdateParam("MYPHONE_LINK_LOCAL", fqdn);
            UpdateParam("MYPHONE_LINK_LOCAL_SEC", fqdn);
            UpdateParam("REPORTER_LINK_LOCAL", fqdn);
            UpdateParam("REPORTER_LINK_LOCAL_SEC", fqdn);
            UpdateParam("PROVISIONING_LINK_LOCAL", fqdn);
            UpdateParam("PROVISIONING_LINK_LOCAL_SEC", fqdn);
            UpdateParam("MANAGEMENT_LINK_LOCAL", fqdn);
            UpdateParam("MANAGEMENT_LINK_LOCAL_SEC", fqdn);
        }

        /// <summary>
        /// Runs only when ACTIVATE_AFTER_UPDATE is exactly "1". The finally block deletes that flag
        /// whatever the outcome, so each request leads to at most one attempt, even when loading or
        /// activation fails.
        /// </summary>
        private void ReactivateLicense()
        {
            var b = _phoneSystem.GetParameterValue("ACTIVATE_AFTER_UPDATE");
            if (b != "1") return;

            logger.LogInformation("Reactivation after update is needed");
            try
            {
                // The licence object is disposable and is released when execution leaves the try
                // block.
                using var license = new License(_phoneSystem);

                if (license.LoadLicense())
                {
                    logger.LogInformation("License loaded successfully");
                    var currentVersion = _phoneSystem.GetParameterValue("VERSION");
                    var ver = new Version(String.IsNullOrEmpty(currentVersion) ? "16.0.0.0" : currentVersion);
                    license.Request.Version = new QuareZa.Version
                    {
                        Major = (ushort)ver.Major,
                        Minor = (ushort)ver.Minor,
                        Build = (ushort)ver.Build,
                        SP = (ushort)ver.Revision
                    };
                    logger.LogInformation("New version {A}.{B}.{C}.{D} is set", 
                        license.Request.Version.Major,
                        license.Request.Version.Minor,
                        license.Request.Version.Build, 
                        license.Request.Version.SP);

                    // The result of Activate only decides which message is logged; nothing else
                    // depends on it.
                    if (license.Activate())
                    {
                        logger.LogInformation("License reactivated successfully");
                    }
                    else
                    {
                        logger.LogError("Cannot reactivate license, Error: {Value}", license.Error);
                    }
                }
                else
                {
                    logger.LogError("Cannot load license: already FREE?, Error: {Value}", license.Error);
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
            finally
            {
                _phoneSystem.DeleteParameter("ACTIVATE_AFTER_UPDATE");
            }
        }

        public void AdjustMS365()
        {
            /* to 20.0.0.0 */
            if (_adjustFrom >= new Version("20.0.0.0"))
                return;

            try
            {
                var jsonData = _phoneSystem.GetParameterValue("OFFICE365_CONFIG");

                if(!string.IsNullOrWhiteSpace(jsonData))
                {
                    // JObject.Parse throws on invalid JSON, and that ends up in the warning
                    // handler below.
                    var oldConfig = JObject.Parse(jsonData);
                    //Property SharedMailboxesSync moved
                    if(oldConfig["Public"] is JToken publicConfig && publicConfig["SharedMailboxesSync"] is JToken mbSync)
                    {
                        // Copies the old property names onto the new ones inside
                        // Public.SharedMailboxesSync before deserialising, so ToObject fills the
                        // new fields. The old names stay in the JObject; what is stored at the end
                        // is the serialised typed object.
                        if(mbSync["SharedMailboxesSyncType"] is JToken syncType)
                        {
                            mbSync["SyncType"] = syncType.DeepClone(); 
                        }
                        if(mbSync["SelectedSharedMailboxes"] is JToken userList)
                        {
                            mbSync["SelectedUsers"] = userList.DeepClone(); 
                        }
                    }
                    // Deserialises the patched JSON into the current configuration type.
                    var newConfig = oldConfig.ToObject<Microsoft365Configuration>();

                    //Convert
                    if(newConfig != null && oldConfig["Public"] != null)
                    {
                        // All three old sections must be present and deserialisable; a missing
                        // ExtensionSignIn, PersonalContacts or EventSync throws and abandons the
                        // conversion.
                        var needSso = oldConfig["Public"]?["ExtensionSignIn"]?.ToObject<UsersSyncConfiguration>() ?? throw new Exception("Can't deserialize");
                        var needPull = oldConfig["Public"]?["PersonalContacts"]?.ToObject<UsersSyncConfiguration>() ?? throw new Exception("Can't deserialize");
                        var needSync = oldConfig["Public"]?["EventSync"]?.ToObject<UsersSyncConfiguration>() ?? throw new Exception("Can't deserialize");

                        // The three global switches take the IsEnabled values of the old sections.
                        var convertTo = newConfig.Public.ADUsers;

                        convertTo.EnableSSO = needSso.IsEnabled;
                        convertTo.SyncPersonalContacts = needPull.IsEnabled;
                        convertTo.SyncEvents = needSync.IsEnabled;

                        //Set settings
                        using var objects = _phoneSystem.GetExtensions().GetDisposer();

                        foreach(var ext in objects)
                        {
                            // Extensions without an AZURE_UPN are skipped and keep their current
                            // per-user flags.
                            var upn = ext.GetPropertyValue("AZURE_UPN");
                            if(string.IsNullOrEmpty(upn)) continue;

                            
                            // Each flag comes from its own old section's rule for this UPN, so one
                            // user can be enabled for sign-in but not for calendar sync.
                            ext.SetMS365SignInEnabled(needSso.IsUserPrincipalNameEnabled(upn));
                            ext.SetMS365CalendarEnabled(needSync.IsUserPrincipalNameEnabled(upn));
                            ext.SetMS365ContactsEnabled(needPull.IsUserPrincipalNameEnabled(upn));
                            
                            ext.Save();
                        }
                    }
                    // Written even when the Public block was missing; the configuration is then
                    // only round-tripped through the typed object.
                    _phoneSystem.SetParameter("OFFICE365_CONFIG", JsonConvert.SerializeObject(newConfig));
                }

            }
            catch (Exception exc)
            {
                logger.LogWarning("MS365 adjust error: {ErrorMessage}", exc.Message);
            }
        }

        public void AdjustGoogle()
        {
            /* to 20.0.0.0 */
            if (_adjustFrom >= new Version("20.0.0.0"))
                return;

            try
            {
                var jsonData = _phoneSystem.GetParameterValue("GOOGLE_CONFIG");

                if(!string.IsNullOrWhiteSpace(jsonData))
                {
                    var oldConfig = JObject.Parse(jsonData);
                    // The number set is rebuilt with an ordinal case-insensitive comparer before
                    // extensions are looked up in it.
                    var notParsedExts = oldConfig["Extensions"]?.ToObject<ImmutableHashSet<string>>()?.WithComparer(StringComparer.OrdinalIgnoreCase);
                    var notParsedSyncType= oldConfig["SyncType"]?.ToObject<SyncType>();

                    // A missing list, a missing sync type or NoSync leaves every extension
                    // untouched.
                    if (notParsedExts is null || notParsedSyncType is null || notParsedSyncType == SyncType.NoSync)
                        return;

                    using var objects = _phoneSystem.GetExtensions().GetDisposer();

                    foreach(var ext in objects)
                    {
                        // With SkipNumbers, the listed extensions are disabled and all others
                        // enabled; any other sync type enables only the listed ones. Example: list
                        // {100, 101} and extension 102 gives enabled under SkipNumbers and
                        // disabled otherwise.
                        var b = notParsedExts.Contains(ext.Number);
                        if (notParsedSyncType == SyncType.SkipNumbers)
                            b = !b;

                        ext.SetGoogleSSOEnabled(b);

                        // Every extension is saved, including those whose flag did not change.
                        ext.Save();
                    }
                }
            }
            catch (Exception exc)
            {
                logger.LogWarning("Google adjust error: {ErrorMessage}", exc.Message);
            }
        }

        /// <summary>
        /// For systems that started before 20.0.0.1545, deletes the DN numbered HOL; when no such
        /// DN exists, nothing happens.
        /// </summary>
        private void CleanupRulesAndDeleteHol()
        {
            /* Delete HOL */

            if (_adjustFrom >= new Version("20.0.0.1545"))
                return;

            _phoneSystem.GetDNByNumber("HOL")?.Delete();
        }

        private void AdjustDnProperties()
        {
            if (_adjustFrom >= new Version("20.0.4.202"))
                return;

            var toChange = new List<(Func<Extension, bool> Pred, Action<Extension> Update)>
            {
                (x => x.GetPropertyValue("BLOCKREMOTETUNNEL") != null, x => x.DeleteProperty("BLOCKREMOTETUNNEL"))
            };

            if (_adjustFrom < new Version("20.0.0.718"))
            {
                toChange.Add((x => x.GetPropertyValue("PUSH_EXTENSION") != "1", x => x.SetProperty("PUSH_EXTENSION", "1")));
            }
            if (_adjustFrom < new Version("20.0.0.1047"))
            {
                toChange.Add((x => x.GetPropertyValue("USETUNNEL") != "1", x => x.SetProperty("USETUNNEL", "1")));
                toChange.Add((x => x.GetPropertyValue("TURNOFFMYPHONE") != null, x => x.DeleteProperty("TURNOFFMYPHONE")));
                toChange.Add((x => x.GetPropertyValue("ALLOW_WEBCLIENT") != null, x => x.DeleteProperty("ALLOW_WEBCLIENT")));
            }
            if (_adjustFrom < new Version("20.0.1.599"))
            {
                // An extension with an empty office-hours schedule gets a new Advanced schedule,
                // unless it already has an Advanced one that respects holidays. Break time follows
                // the same rule on the next line.
                toChange.Add((x => ((ICalendarHolder)x).Hours.Count == 0 && (((ICalendarHolder)x).Hours.HoursType.Type != RuleHoursType.Advanced || ((ICalendarHolder)x).Hours.IgnoreHolidays), x => ((ICalendarHolder)x).Hours = new Schedule(_phoneSystem.GetRuleHourTypeByType(RuleHoursType.Advanced))));
                toChange.Add((x => x.BreakTime.Count == 0 && (x.BreakTime.HoursType.Type != RuleHoursType.Advanced || x.BreakTime.IgnoreHolidays), x => x.BreakTime = new Schedule(_phoneSystem.GetRuleHourTypeByType(RuleHoursType.Advanced))));
            }

            // This part uses its own extension list and saves it in a separate batch before the
            // predicate pass loads the extensions again.
            if (_adjustFrom < new Version("20.0.1.667"))
            {
                var updated = new List<Extension>();
                using var exts = _phoneSystem.GetExtensions().GetDisposer();
                foreach (var ext in exts)
                {
                    var ti = ext.GetPropertyValue("MYPHONETEMPLATEINFO");
                    if (string.IsNullOrEmpty(ti)) continue;

                    var doc = SafeXDocument.Parse(ti);
                    // A missing LocalInterface element is also skipped, so SetElementValue below
                    // only ever changes an existing element and never creates one.
                    if (string.IsNullOrEmpty(doc.Root?.Element("LocalInterface")?.Value)) continue; //already set to "default"
                    // Empties the element rather than removing it; the template XML is written
                    // back without formatting whitespace.
                    doc.Root?.SetElementValue("LocalInterface", "");
                    ext.SetProperty("MYPHONETEMPLATEINFO", doc.ToString(SaveOptions.DisableFormatting));
                    updated.Add(ext);
                }
                CollectionTransactionsHelper.OMSave(updated);
            }
            // Predicates are evaluated once in this filter and again per extension below to pick
            // the updates, so they must stay free of side effects.
            using var ext1 = _phoneSystem.GetExtensions().GetDisposer(ext => toChange.Any(x => x.Pred(ext)));
            // Nothing is saved when no extension matches.
            if (ext1.Length == 0) return;

            foreach (var ext in ext1)
                foreach (var change in toChange.Where(x => x.Pred(ext)))
                    change.Update(ext);

            CollectionTransactionsHelper.OMSave(ext1);
        }

        /// <summary>
        /// Runs on every start. For each listed installation key with no value in the phone
        /// system's parameters, copies the value from the global parameter set. A key that already
        /// has a value, even an empty one, is never overwritten.
        /// </summary>
        private void AdjustGlobalParameters()
        {
            var globalKeys = new[]
            {
                "INST_AUTODELETE_RECORDINGS",
                "INST_AUTODELETE_VOICEMAIL",
                "INST_QUOTA_RECORDINGS",
                "INST_QUOTA_VMBOX",
                "INST_FAILOVER_OPTIONS",

                "INST_USE3CXFQDN",
                "INST_NETWORKINSTALLATION",
                "INST_ERPEXTERNALFQDN",
                "INST_ERPFQDNCODE",
                "INST_ERPINTERNALFQDN",
                "INST_NGINXCERTFOLDER",
                "INST_BACKUP_REPOSITORY"
            };

            // The global set is read once and reused for every key in the loop.
            var allGlobals = _phoneSystem.GetGlobalParams();


            foreach (var t in globalKeys)
            {
                if (_phoneSystem.GetParameterValue(t) == null)
                {
                    _phoneSystem.SetParameter(t, allGlobals[t]);
                }
            }
        }

        /// <summary>
        /// Runs on every start and has three parts. It converts the old customer portal salt and
        /// hash pair into one PasswordParams string, removes two web server parameters, and
        /// upgrades old service access passwords on extensions. Errors are logged and never
        /// rethrown.
        /// </summary>
        private void AdjustPasswords()
        {
            try
            {
                var apiSalt = _phoneSystem.GetParameterValue("CUSTOMER_PORTAL_API_KEY_SALT");
                // Both the salt and the hash must be non-empty; if only one is present, neither is
                // touched.
                if(!string.IsNullOrEmpty(apiSalt))
                {
                    var apiHash = _phoneSystem.GetParameterValue("CUSTOMER_PORTAL_API_KEY_HASH");
                    if(!string.IsNullOrEmpty(apiHash))
                    {
                        // The old values are Base64 text, and Convert.FromBase64String throws on
                        // malformed input, which sends control to the outer handler. The new
                        // record fixes SHA-512 and 10000 derivation iterations.
                        _phoneSystem.SetParameter("CUSTOMER_PORTAL_API_KEY_HASH_2", new PasswordParams
                        {
                            Algorithm = HashAlgorithmRef.SHA512,
                            Hash = Convert.FromBase64String(apiHash),
                            DerivedBytesIterationCount = 10000,
                            Salt = Convert.FromBase64String(apiSalt)

                        }.ToString());

                        // The old pair is deleted only after the combined value is stored, so a
                        // failure above keeps it for a later run.
                        _phoneSystem.DeleteParameter("CUSTOMER_PORTAL_API_KEY_HASH");
                        _phoneSystem.DeleteParameter("CUSTOMER_PORTAL_API_KEY_SALT");
                        
                    }
                }

                {
                    _phoneSystem.DeleteParameter("WEBSERVERPASS");
                    _phoneSystem.DeleteParameter("WEBSERVERHASH");
                }

                // Loads only extensions with a non-empty SERVICES_ACCESS_PASSWORD; the finally
                // block below releases this disposer even if the loop throws.
                var affectedExts = _phoneSystem.GetExtensions().GetDisposer(ext => !string.IsNullOrEmpty(ext.GetPropertyValue("SERVICES_ACCESS_PASSWORD")));
                try
                {
                    if (affectedExts.Length > 0)
                    {
                        var index = 0;
                        affectedExts.ForEach(ext =>
                        {
                            try
                            {
                                // When UpgradeOldPassword returns false, the extension is not
                                // saved. A failure on one extension is logged, and the loop moves
                                // on to the next.
                                if (!ext.UpgradeOldPassword(_phoneSystem)) return;
                                ext.Save();
                                // The counter advances only for saved extensions, so the logged
                                // position can stay below the total.
                                logger.LogInformation("Processes {Value} out of {Count} passwords", ++index,
                                    affectedExts.Length);
                            }
                            catch (Exception ex)
                            {
                                logger.LogError("{ErrorMessage}", ex.Message);
                            }
                        });
                    }
                }
                finally
                {
                    affectedExts.Dispose();
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        /// <summary>
        /// Runs on every start and checks that several system DNs exist and are hidden from the
        /// phonebook. It covers the hotel IVR named by HOTELIVR, the QCB IVR, park extensions whose
        /// number starts with '*', and the PIN protection IVR. It creates the QCB and PIN
        /// protection IVRs when they are missing. HOTELACCESSCODE and ALLOWNOSDPIFBOUNDTOMS get
        /// defaults only when absent. Errors are logged.
        /// </summary>
        private void CheckIvrs()
        {
            try
            {
                const string THE_ACCESS_CODE = "HOTELACCESSCODE";
                const string DEFAULT_ACCESS_CODE = "*68";

                IPhoneSystem ph = _phoneSystem;
                var hotelIvr = ph.GetParameterValue("HOTELIVR");
                // When HOTELIVR names no DN, or a DN that is not an IVR, the parameter is deleted
                // instead.
                if (!string.IsNullOrEmpty(hotelIvr))
                    using (var dn = ph.GetDNByNumber(hotelIvr))
                        if (dn is IVR ivr)
                        {
                            if (ivr.GetPropertyValue("DONT_SHOW_EXT_IN_PHBK") != "1")
                            {
                                ivr.SetProperty("DONT_SHOW_EXT_IN_PHBK", "1");
                                ivr.Save();
                            }
                        }
                        else
                        {
                            ph.DeleteParameter("HOTELIVR");
                        }

                string code = _phoneSystem.GetParameterValue(THE_ACCESS_CODE);

                // Only a missing parameter gets the default; an existing empty value counts as set
                // and is kept.
                if (code == null)
                {
                    logger.LogInformation($"{THE_ACCESS_CODE} is absent. Setting it to {DEFAULT_ACCESS_CODE}");
                    _phoneSystem.SetParameter(THE_ACCESS_CODE, DEFAULT_ACCESS_CODE);
                }
                else
                {
                    logger.LogInformation($"{THE_ACCESS_CODE} is already set to {{Value}}. Do nothing.", code);
                }

                const string ALLOW_NOSDP_IF_BOUND_TO_MS = "ALLOWNOSDPIFBOUNDTOMS";
                string allow = _phoneSystem.GetParameterValue(ALLOW_NOSDP_IF_BOUND_TO_MS);

                // Same rule: only a missing value is replaced with "1".
                if (allow == null)
                {
                    logger.LogInformation($"{ALLOW_NOSDP_IF_BOUND_TO_MS} is absent. Setting it to '1'");
                    _phoneSystem.SetParameter(ALLOW_NOSDP_IF_BOUND_TO_MS, "1");
                }
                else
                {
                    logger.LogInformation($"{ALLOW_NOSDP_IF_BOUND_TO_MS} is already set to '{{Value}}'. Do nothing.",
                        allow);
                }

                // QCB is looked up by its fixed number; an existing DN with that number is updated
                // in place, whatever its type.
                var ivrQ = _phoneSystem.GetDNByNumber("QCB");
                if (ivrQ != null)
                {
                    // The QCB DN is saved only when at least one of its two properties changed.
                    var qcbIvrModified = false;

                    if (ivrQ.GetPropertyValue("ALLOW_LAN_ONLY") != "1")
                    {
                        ivrQ.SetProperty("ALLOW_LAN_ONLY", "1");
                        qcbIvrModified = true;
                    }

                    if (ivrQ.GetPropertyValue("DONT_SHOW_EXT_IN_PHBK") != "1")
                    {
                        ivrQ.SetProperty("DONT_SHOW_EXT_IN_PHBK", "1");
                        qcbIvrModified = true;
                    }

                    if (qcbIvrModified)
                    {
                        ivrQ.Save();
                    }

                    ivrQ.Dispose();
                }
                else
                {
                    logger.LogInformation("Creating QCB IVR");
                    using var tenant = ph.GetTenant();
                    // A new QCB has a one-second timeout with no timeout forward, and it is
                    // limited to the LAN and hidden from the phonebook.
                    using var ivr = tenant.CreateIVR("QCB");
                    ivr.Name = "QueueCallback";
                    ivr.PromptFilename = "";
                    ivr.Timeout = 1;
                    ivr.TimeoutForwardType = IVRForwardType.None;
                    ivr.SetProperty("ALLOW_LAN_ONLY", "1");
                    ivr.SetProperty("DONT_SHOW_EXT_IN_PHBK", "1");
                    ivr.Save();
                }

                // Hide *DN's
                using (var extensions = ph.GetParkExtensions().GetDisposer(x => x.Number[0] == '*'))
                    foreach (var ext in extensions)
                    {
                        // Only park extensions whose number begins with '*' are visited, and each
                        // is saved only when its flag changes.
                        if (ext.GetPropertyValue("DONT_SHOW_EXT_IN_PHBK") != "1")
                        {
                            ext.SetProperty("DONT_SHOW_EXT_IN_PHBK", "1");
                            ext.Save();
                        }
                    }

                // Check PIN Protection IVR
                using (var extensions = ph.GetIVRs().GetDisposer(x => x.GetPropertyValue("PINPROTECTIONIVR") != null))
                {
                    // Only the first IVR that has PINPROTECTIONIVR is checked; any further ones
                    // are left as they are.
                    var ivr = extensions.FirstOrDefault();
                    if (ivr != null)
                    {
                        if (ivr.GetPropertyValue("DONT_SHOW_EXT_IN_PHBK") != "1")
                        {
                            ivr.SetProperty("DONT_SHOW_EXT_IN_PHBK", "1");
                            ivr.Save();
                        }
                    }
                    else // not found
                    {
                        Log.Info("PIN Protect IVR is not found. Creating default.");
                        using (var tenant = ph.GetTenant())
                        {
                            // The default number is a run of 7s as long as the length GetENL
                            // returns; for example, a length of 4 gives 7777. It is passed to
                            // GetNextAvDnNo, and the IVR is created under the number that call
                            // returns.
                            var defNumber = new string('7', ph.GetENL());
                            using (var ivr2 = tenant.CreateIVR(tenant.GetNextAvDnNo(defNumber)))
                            {
                                ivr2.Name = "PIN Protect IVR";
                                ivr2.PromptFilename = " ";
                                ivr2.Forwards = Array.Empty<IVRForward>();
                                ivr2.SetProperty("PINPROTECTIONIVR", "1", PropertyType.Internal,
                                    "PIN protect IVR");
                                ivr2.SetProperty("DIRECT_FROM_IVR", "0", PropertyType.Internal, "DIRECT_FROM_IVR");
                                ivr2.SetProperty("ALLOW_LAN_ONLY", "1", PropertyType.Internal,
                                    "Blocks an extension from being registered outside the network");
                                ivr2.SetProperty("DONT_SHOW_EXT_IN_PHBK", "1");
                                ivr2.Save();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        /// <summary>
        /// Runs on every start. When WEBMEETING_ZONE is missing, it is set from the local country.
        /// The method then checks that a gateway named exactly "WebMeeting bridge" exists with no
        /// matching strategy and with parameter bindings, and creates the gateway with one external
        /// line when it is absent. Errors are logged.
        /// </summary>
        private void CreateWebMeetingBridge()
        {
            try
            {
                IPhoneSystem ph = _phoneSystem;

                const string WM_ZONE = "WEBMEETING_ZONE";

                if (ph.GetParameterValue(WM_ZONE) == null)
                {
                    var country = ObjectModelUtilities.GetMyCountry();
                    // When no country is found, the zone stays unset and the check repeats on the
                    // next start.
                    if (country != null) ph.SetParameter(WM_ZONE, country.WebMeetingZone);
                }

                const string BRIDGE_NAME = "WebMeeting bridge";
                using Gateway gw = ph.GetGateways().ExtractFirstOrDefault(x => x.Name == BRIDGE_NAME);
                // The lookup is by exact name, so a bridge that was renamed counts as missing and
                // a new one is created.
                if (gw == null)
                {
                    //create it
                    logger.LogInformation("Creating WebMeeting bridge");
                    using var tenant = ph.GetTenant();
                    // The gateway is configured in memory and handed to TryToCreateLine; this
                    // branch calls no Save on the gateway itself.
                    using var ourGw = ph.CreateGateway();
                    ourGw.Name = BRIDGE_NAME;
                    ourGw.Host = "";
                    ourGw.Type = GatewayType.Native;
                    ourGw.MatchingStrategy = MatchingStrategyType.None;
                    ourGw.DeliverAudio = false;
                    ourGw.SupportReinvite = true;
                    ourGw.SupportReplaces = false;
                    ourGw.SRTPMode = SRTPModeType.DisableSRTP;
                    ourGw.Lines = 1;
                    ourGw.RequireRegistrationFor = RequireRegistrationForType.Calls;

                    UpdateWebMeetingBridgeParameterBindings(ourGw);
                    var r = false;
                    // The first attempt uses the line's own number as AuthID, and every retry uses
                    // a generated AuthID. The loop repeats until a line is created and has no
                    // attempt limit.
                    var tryDefault = true;
                    do
                    {
                        r = TryToCreateLine(tenant, ourGw, tryDefault);
                        tryDefault = false;
                    }
                    while (!r);
                }
                else
                {
                    var affected = false;
                    // An existing bridge is saved only when its matching strategy is wrong or one
                    // of three binding lists is empty.
                    if (gw.MatchingStrategy != MatchingStrategyType.None)
                    {
                        gw.MatchingStrategy = MatchingStrategyType.None;
                        affected = true;
                    }

                    if (gw.SourceIdentification.Length == 0 || gw.InboundParams.Length == 0 || gw.OutboundParams.Length == 0)
                    {
                        UpdateWebMeetingBridgeParameterBindings(gw);
                        affected = true;
                    }

                    if (affected)
                    {
                        gw.Save();
                        // After the gateway is saved, its first external line gets its own DID
                        // list assigned back and is saved too. First throws when the bridge has no
                        // line, and the handler below logs that.
                        using var list = gw.GetExternalLines().First();
                        list.DIDNumbers = list.DIDNumbers;
                        list.Save();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException( ex);
            }
        }

        /// <summary>
        /// Creates one external line on the gateway under the number returned by
        /// GetNextAvailableDN("9", 5). The line gets generated credentials, 50 simultaneous calls,
        /// LAN-only registration and the active-bridge flag. Its single routing rule sends external
        /// calls to the meeting destination. On any exception, the partly built line is disposed
        /// and false is returned, so the caller can retry.
        /// </summary>
        private bool TryToCreateLine(Tenant tenant, Gateway gateway, bool tryDefault)
        {
            ExternalLine? el = null;
            var newDn = "";
            try
            {
                var ph = _phoneSystem;
                newDn = tenant.GetNextAvailableDN("9", 5);
                el = tenant.CreateExternalLine(gateway, newDn);
                // With tryDefault the AuthID is the line number; otherwise PasswordGenerator
                // supplies one.
                el.AuthID = tryDefault ? el.Number : PasswordGenerator.DefaultAuthId();
                el.AuthPassword = PasswordGenerator.DefaultPassword();
                el.Direction = DirectionType.Both;
                el.SimultaneousCalls = 50;
                el.SetProperty("ALLOW_LAN_ONLY", "1", PropertyType.Internal,
                    "Blocks an extension from being registered outside the network");
                el.SetProperty("WEBRTC_ACTIVE_BRIDGE", "1");

                var s = el.CreateRoutingRule();
                //to meeting.portal.webCall()
                s.Conditions.Condition = ph.GetRuleConditionByType(RuleConditionType.ConnectToExtension);
                s.Conditions.CallType = ph.GetRuleCallTypeByType(RuleCallTypeType.External);
                s.Conditions.Hours = ph.GetRuleHourTypeByType(RuleHoursType.Advanced);
                // The office-hours and out-of-office destinations are the same Meeting
                // destination, so the schedule never changes where calls go.
                s.ForwardDestinations.AlterDestinationDuringOutOfOfficeHours = true;
                s.ForwardDestinations.OfficeHoursDestination =
                    s.ForwardDestinations.OutOfOfficeHoursDestination = new DestinationStruct(DestinationType.Meeting);
                el.RoutingRules = new[] { s };
                el.Save();
                return true;
            }
            catch
            {
                // Only the number and AuthID are logged; the exception itself is not kept.
                logger.LogInformation("Cannot create ExternalLine {Value} with authID {Id}", newDn, el?.AuthID);
                el?.Dispose();
                return false;
            }
        }

        /// <summary>
        /// Maps gateway parameter names to value names for the bridge: the line ID identifies the
        /// source, and caller and called names and numbers are passed both ways. InboundDisplayName
        /// is appended to InboundParams, so the inbound list holds six bindings, with
        /// FromDisplayName bound twice to different values.
        /// </summary>
        private void UpdateWebMeetingBridgeParameterBindings(Gateway gw)
        {
            var parameterBindings = new Dictionary<string, Dictionary<string, string>>
            {
                {
                    "SourceIdentification", new Dictionary<string, string>
                    {
                        { "ContactUser", "$LineID" }
                    }
                },
                {
                    "InboundParams", new Dictionary<string, string>
                    {
                        {"FromUserPart", "$CallerNum"},
                        {"ContactUser", "$LineID"},
                        {"FromDisplayName", "$CallerDispName"},
                        {"ToDisplayName", "$CalledName"},
                        {"ToUserPart", "$CalledNum"},
                    }
                },
                {
                    "InboundDisplayName", new Dictionary<string, string>
                    {
                        { "FromDisplayName", "$CallerName" },
                    }
                },
                {
                    "OutboundParams", new Dictionary<string, string>
                    {
                        { "RequestLineURIUser", "$LineID" },
                        {"ToDisplayName", "$CalledName"},
                        {"ToUserPart", "$CalledNum"},
                        {"FromDisplayName", "$CallerName"},
                        {"FromUserPart", "$CallerNum"},
                    }
                }
            };
            
            // Each property gets a new array, replacing whatever bindings the gateway had.
            gw.SourceIdentification = ToBinding(gw, parameterBindings["SourceIdentification"]);
            gw.InboundParams = ToBinding(gw, parameterBindings["InboundParams"])
                .Concat(ToBinding(gw, parameterBindings["InboundDisplayName"])).ToArray();
            gw.OutboundParams = ToBinding(gw, parameterBindings["OutboundParams"]);
        }

        /// <summary>
        /// Creates one binding per map entry by resolving the parameter name and value name through
        /// the phone system, in the dictionary's enumeration order.
        /// </summary>
        private GatewayParameterBinding[] ToBinding(Gateway gw, Dictionary<string, string> map)
        {
            return map.Select(x => gw.CreateGatewayParameterBinding(_phoneSystem.GetGatewayParameterByName(x.Key),
                _phoneSystem.GetGatewayParameterValueByName(x.Value))).ToArray();
        }

        /// <summary>
        /// Runs on every start. On a hosted system it turns on provisioning secrets in
        /// multi-company mode. When backups are not on the file-system repository, it cuts a backup
        /// history count above 2 down to 1. It also pins two logging levels and maintenance
        /// retention. On every system, SEC_MAX_FAILED_AUTH is capped at 5.
        /// </summary>
        private void AdjustForHosted()
        {
            IPhoneSystem phoneSystem = _phoneSystem;
            if (phoneSystem.IsHosted3CX())
            {
                if (phoneSystem.GetParameterValue("MULTICOMPANYMODE") == "1" && phoneSystem.GetParameterValue("USE_PROV_SECRET") != "1")
                {
                    phoneSystem.SetParameter("USE_PROV_SECRET", "1");
                }

                string parameterValue = phoneSystem.GetParameterValue("INST_BACKUP_REPOSITORY_FILESYSTEM");
                if (string.IsNullOrEmpty(parameterValue) || parameterValue == "0")
                {
                    // Only counts above 2 are lowered: 5 becomes 1 while 2 stays 2; a non-numeric
                    // count is left as it is.
                    if (int.TryParse(phoneSystem.GetParameterValue("BACKUP_HISTORY_COUNT"), out var result) && result > 2)
                    {
                        phoneSystem.SetParameter("BACKUP_HISTORY_COUNT", "1");
                    }
                }

                if (phoneSystem.GetParameterValue("SYSTEMLOGGINGLEVEL") != "1")
                {
                    phoneSystem.SetParameter("SYSTEMLOGGINGLEVEL", "1");
                }

                if (phoneSystem.GetParameterValue("CMLOG_VERBOSITY") != "2")
                {
                    phoneSystem.SetParameter("CMLOG_VERBOSITY", "2");
                }

                if (phoneSystem.GetParameterValue("MAINTENANCE_KEEP_DAYS") != "1")
                {
                    phoneSystem.SetParameter("MAINTENANCE_KEEP_DAYS", "1");
                }
            }

            // An empty, non-numeric or larger-than-5 value becomes 5; smaller values, including 0
            // and negatives, are kept.
            var s = phoneSystem.GetParameterValue("SEC_MAX_FAILED_AUTH");
            if(string.IsNullOrEmpty(s) 
                || !int.TryParse(s, out var v)
                || v > 5)
                phoneSystem.SetParameter("SEC_MAX_FAILED_AUTH", "5");
        }

        /// <summary>
        /// Runs after every update. An ordinary group gets the role list from
        /// GroupHelper.AddMissingRoles when its own list differs. A favourites group gets a fixed
        /// role list and loses call service. Its owner becomes a manager and every other member a
        /// user. All groups are saved together, and only when something changed.
        /// </summary>
        void AdjustGroupRolesAlways()
        {
            using var groups = _phoneSystem.GetExtensionGroups().GetDisposer();
            var updated = false;
            foreach (var g in groups.Where(x => !x.IsFavorite()))
            {
                // Lists are compared without regard to order, so a reordered but equal list is not
                // rewritten.
                var roles = GroupHelper.AddMissingRoles();
                if (!g.Roles.EqualsInvariantOrder(roles))
                {
                    g.Roles = roles;
                    updated = true;
                }
            }

            // Fixed roles for favourites groups: managers may see group members, users show their
            // presence, and every other role has default rights.
            var s = new[]{
                new RoleDescription
                {
                    Name = "managers",
                    RightsData = new CommonRightsCache.RightsDescriptor("managers", false)
                    {
                        canSeeGroupMembers = true
                    }.ToString()
                },
                new RoleDescription
                {
                    Name = "users",
                    RightsData = new CommonRightsCache.RightsDescriptor("users", false)
                    {
                        showMyPresence = true
                    }.ToString()
                },
                new RoleDescription
                {
                    Name = "observers",
                    RightsData = new CommonRightsCache.RightsDescriptor("observers", false).ToString()
                },
                new RoleDescription
                {
                    Name = "system",
                    RightsData = new CommonRightsCache.RightsDescriptor("system", false).ToString()
                },
                new RoleDescription
                {
                    Name = "system_admins",
                    RightsData = new CommonRightsCache.RightsDescriptor("system_admins", false).ToString()
                },
                new RoleDescription
                {
                    Name = "system_owners",
                    RightsData = new CommonRightsCache.RightsDescriptor("system_owners", false).ToString()
                },
                new RoleDescription
                {
                    Name = "receptionists",
                    RightsData = new CommonRightsCache.RightsDescriptor("receptionists", false).ToString()
                },
                new RoleDescription
                {
                    Name = "group_owners",
                    RightsData = new CommonRightsCache.RightsDescriptor("group_owners", false).ToString()
                },
                new RoleDescription
                {
                    Name = "group_admins",
                    RightsData = new CommonRightsCache.RightsDescriptor("group_admins", false).ToString()
                }
            };

            foreach (var g in groups.Where(x => x.IsFavorite()))
            {
                if (!g.Roles.EqualsInvariantOrder(s))
                {
                    g.Roles = s;
                    updated = true;
                }
                if (g.AllowCallService)
                {
                    g.AllowCallService = false;
                    updated = true;
                }
                var bMembersUpdated = false;
                // The owner's number is the group number after its first four characters; with the
                // FGRP prefix from AdjustFavorites, FGRP100 gives owner 100.
                var ownerNumber = g.Number[4..];
                var members = g.GroupMembers;

                foreach (var m in members)
                {
                    if (m.DN.Number == ownerNumber)
                    {
                        // The role is checked through the member's cumulative rights, but only
                        // RoleTag is rewritten, with a descriptor that carries just the role name.
                        if (m.CumulativeRights.rolename != "managers")
                        {
                            m.RoleTag = new CommonRightsCache.RightsDescriptor("managers", null).ToString();
                            bMembersUpdated = true;
                        }
                    }
                    else
                    {
                        if (m.CumulativeRights.rolename != "users")
                        {
                            m.RoleTag = new CommonRightsCache.RightsDescriptor("users", null).ToString();
                            bMembersUpdated = true;
                        }

                    }
                }

                if (bMembersUpdated)
                {
                    // Members are edited inside the array read above, and the array is assigned
                    // back only when some member changed.
                    g.GroupMembers = members;
                    updated = true;
                }
            }

            if (updated)
            {
                CollectionTransactionsHelper.OMSave(groups);
            }
        }

        private void AdjustGroupRoles()
        {
            /* End of Initial 6 */
            if (_adjustFrom >= new Version("20.0.0.939"))
                return;

            IPhoneSystem ph = _phoneSystem;

            var multicompanyOld = ph.IsMultiCompanyMode() && _adjustFrom < new Version("18.0.6.581"); // Adjust current role in MCM even for S14-like case

            using var groups = ph.GetExtensionGroups().GetDisposer();
            var hasAdjusted = false;

            using (var tenant = ph.GetTenant())
                foreach (var grp in groups.Where(x => !x.IsFavorite()))
                {
                    var hasAdjustedDn = false;
                    foreach (var gm in grp.GroupMembers)
                    {
                        if (multicompanyOld && gm.CumulativeRights.rolename == "managers")
                        {
                            gm.RoleTag = new CommonRightsCache.RightsDescriptor("group_owners", null).ToString();
                            hasAdjustedDn = true;
                        }
                        else
                        {
                            var val = new CommonRightsCache.RightsDescriptor(gm.CumulativeRights.rolename, null)
                                .ToString();
                            // Only tags that differ are written, so a second run leaves the
                            // members untouched.
                            if (gm.RoleTag != val)
                            {
                                gm.RoleTag = val;
                                hasAdjustedDn = true;
                            }
                        }
                    }

                    if (hasAdjustedDn)
                    {
                        // Assigns the member array back to the group after its elements were
                        // edited in place.
                        grp.GroupMembers = grp.GroupMembers;
                        hasAdjusted = true;
                    }

                    // Groups that already use call service keep their own hours and holidays.
                    if (!grp.AllowCallService && !grp.IsFavorite())
                    {
                        // Move working hours from root to group
                        // Set 'Use group's office hours' option as yes.

                        grp.AllowCallService = true;
                        grp.Hours = tenant.Hours;
                        grp.BreakTime = tenant.BreakTime;
                        grp.OverridesHolidays = true;
                        // Each tenant holiday is copied into a new group holiday with the same
                        // name, start and end dates, and times; the copies are passed to
                        // AttachOnSave as one array.
                        grp.AttachOnSave(tenant.OfficeHolidays
                            .Select(h => grp.CreateOfficeHoliday(h.Name, h.Day, h.Month, h.Year,
                                              h.TimeOfStartDate, h.DayEnd, h.MonthEnd, h.YearEnd,
                                              h.TimeOfEndDate))
                            .ToArray());
                        hasAdjusted = true;
                    }

                    if (AdjustGroupRouting(grp))
                        hasAdjusted = true;
                }

            if (hasAdjusted)
            {
                CollectionTransactionsHelper.OMSave(groups);
            }
        }

        /// <summary>
        /// Converts every legacy routing property present on the group through
        /// groupPropertiesConversion and deletes it. The changes and the four resulting routes are
        /// collected into one log message. Returns true when at least one property was found. A
        /// property whose conversion throws is still deleted, and the error text goes into the same
        /// message.
        /// </summary>
        bool AdjustGroupRouting(Group group)
        {
            var hasAdjusted = false;
            StringBuilder sb = new ();
            foreach (var kvp in groupPropertiesConversion)
            {
                // 1) Convert
                // 2) Modify destination if needed
                // 3) Save properties
                try
                {
                    var v = group.GetPropertyValue(kvp.Key);
                    if (v != null)
                    {
                        sb.AppendLine($"Delete DNProperty {kvp.Key}='{v}' from {group} and convert its value to the common configuration of time based routing");
                        hasAdjusted = true;

                        // The setter gets the value read again from the group, which is the same
                        // value just checked for null.
                        kvp.Value(group, group.GetPropertyValue(kvp.Key));
                        group.DeleteProperty(kvp.Key);
                    }
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"Failed to convert '{kvp.Key}' routing property for {group}:");
                    sb.AppendLine($"{ex}");
                    group.DeleteProperty(kvp.Key);
                }
            }

            // Nothing is logged for a group that had no legacy properties.
            if (hasAdjusted)
            {
                sb.AppendLine($"OfficeHours: Destination={group.OfficeHoursRoute} Prompt='{group.OfficeHoursRoutePrompt}' PlayPrompt={(group.OfficeHoursRoutePromptEnabled ? "Yes" : "No")}");
                sb.AppendLine($"OutOfOfficeHours: Destination={group.OutOfOfficeHoursRoute} Prompt='{group.OutOfOfficeHoursRoutePrompt}' PlayPrompt={(group.OutOfOfficeHoursRoutePromptEnabled ? "Yes" : "No")}");
                sb.AppendLine($"BreakTime: Destination={group.BreakTimeRoute} Prompt='{group.BreakTimeRoutePrompt}' PlayPrompt={(group.BreakTimeRoutePromptEnabled ? "Yes" : "No")}");
                sb.AppendLine($"Holidays: Destination={group.HolidaysRoute} Prompt='{group.HolidaysRoutePrompt}' PlayPrompt={(group.HolidaysRoutePromptEnabled ? "Yes" : "No")}");
                logger.LogInformation("modified `{Message}`", sb);
            }

            return hasAdjusted;
        }

        private void AdjustFriendlyNames()
        {
            if (_adjustFrom >= new Version("18.0.0.947"))
                return;

            logger.LogInformation("Adjusting friendly names for extensions");

            IPhoneSystem ph = _phoneSystem;
            using var extensions = ph.GetExtensions().GetDisposer();
            var updated = new List<Extension>();
            foreach (var ext in extensions)
            {
                if (string.IsNullOrWhiteSpace(ext.EmailAddress)) continue;
                if (string.IsNullOrWhiteSpace(ext.FirstName + ext.LastName) ||
                    ext.GetPropertyValue("WEBMEETING_ENABLED") != "1" ||
                    !string.IsNullOrEmpty(ext.GetPropertyValue("WM_FRIENDLYNAME")))
                    continue;
                // Names are generated one extension at a time and saved in a single batch after
                // the loop.
                var fn = FriendlyNameGenerator.GenerateWebmeeting(ph, ext.FirstName, ext.LastName);
                logger.LogInformation("friendly name '{Value}' is generated for extension {Number}", fn,
                    ext.Number);
                ext.SetProperty("WM_FRIENDLYNAME", fn);

                updated.Add(ext);
            }

            if (updated.Count > 0)
            {
                CollectionTransactionsHelper.OMSave(updated);
            }

        }

        private void AdjustBridgeMasters()
        {
            var upTo316 = new Version("16.0.3.348");
            if (_adjustFrom >= upTo316)
                return;

            try
            {
                using var gws = _phoneSystem.GetGateways()
                    .GetDisposer(x => x.Type == GatewayType.Native && x.Host != "");

                foreach (var gw in gws)
                {
                    try
                    {
                        gw.Host = "";
                        gw.Save();
                    }
                    catch (Exception ex)
                    {
                        logger.LogError("Cannot adjust Gateway {Value}", gw.Name);
                        logger.LogException(ex);
                    }
                }

                logger.LogInformation("Adjustment of BridgeMasters required for v.{Value} has been finished", upTo316);
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        /// <summary>
        /// For systems that started before 16.0.0.1552, sets ICS_PUT_ATTENDEE to "1" when
        /// MAIL_SERVER_TYPE is Outlook.com or Office365. The comparison ignores case, and a missing
        /// type counts as empty and changes nothing.
        /// </summary>
        private void AdjustIcsAttendee()
        {
            /* added if MAIL_SERVER_TYPE is Office365 or Outlook.com and _adjustFrom < 16.0.0.1552*/

            try
            {
                if (_adjustFrom >= new Version("16.0.0.1552"))
                    return;

                logger.LogInformation("Checking MAIL_SERVER_TYPE to adjust ICS_PUT_ATTENDEE");

                var type = _phoneSystem.GetParameterValue("MAIL_SERVER_TYPE") ?? "";
                logger.LogInformation("MAIL_SERVER_TYPE={Value}", type);

                if (type.Equals("Outlook.com", StringComparison.OrdinalIgnoreCase) ||
                    type.Equals("Office365", StringComparison.OrdinalIgnoreCase))
                {
                    _phoneSystem.SetParameter("ICS_PUT_ATTENDEE", "1");
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        private Task AdjustRecParticipants()
        {
            if (_adjustFrom >= new Version("20.0.2.708"))
                return Task.CompletedTask;
            try
            {
                return _db.ExecuteScalarAsync("update recording_participant set display_name='Conference' where dn_type=9;");
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return Task.CompletedTask;
        }

        private async Task AdjustRecordings()
        {
            // Returning here also skips the second part, which only concerns even older starts.
            if (_adjustFrom >= new Version("20.0.3.686"))
                return;
            try
            {
                await _db.ExecuteScalarAsync("update recordings set result=1;");
                using var records = _phoneSystem.InitializeStatistics("S_VOICEMAIL").GetDisposer();
                var updated = new List<Statistics>();
                foreach (var r in records)
                {
                    // Records already at "1" are skipped; clearall runs before result, the only
                    // field written.
                    if (r["result"] == "1") continue;
                    r.clearall();
                    r["result"] = "1";
                    updated.Add(r);
                }
                if (updated.Count > 0)
                {
                    CollectionTransactionsHelper.OMSave(updated);
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            if (_adjustFrom >= new Version("16.0.0.1343"))
                return;
            try
            {
                var val = _phoneSystem.GetParameterValue("CALLRECORDSROOT");
                // A missing CALLRECORDSROOT leaves the sync flag unset.
                if (val != null && HasAnyWavFile(val))
                {
                    _phoneSystem.SetParameter("RECS_SYNC_REQUIRED", "1");
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        /// <summary>
        /// Looks only in the direct subfolders of recFolder, not in recFolder itself and not
        /// deeper. Example: root/100/a.wav counts, while root/a.wav and root/100/sub/a.wav do not.
        /// A missing folder or one without subfolders gives false.
        /// </summary>
        private static bool HasAnyWavFile(string recFolder)
        {
            if (!Directory.Exists(recFolder))
                return false;
            string[] dirs = Directory.GetDirectories(recFolder);
            if (dirs.Length == 0)
                return false;

            foreach (string d in dirs)
            {
                var files = Directory.GetFiles(d, "*.wav");
                if (files.Length != 0)
                    return true;
            }

            return false;
        }

        private async Task AdjustTsPolling()
        {
            if (_adjustFrom >= new Version("16.0.0.887"))
                return;

            try
            {
                logger.LogInformation("Adjusting ts_polling in callcent_ag_dropped_calls table");
                await _db.ExecuteScalarAsync(
                    "update callcent_ag_dropped_calls set ts_polling = time_end - time_start where ts_polling = '00:00:00'::interval;");
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        private void AdjustReports()
        {
            if (_adjustFrom >= new Version("20.0.0.911"))
                return;
            using (var records = _phoneSystem.InitializeStatistics("S_REPORTREQUEST").GetDisposer())
            {
                CollectionTransactionsHelper.OMDelete(records);
            }
        }

        void AdjustCustomParameters()
        {
            IPhoneSystem ph = _phoneSystem;

            // These three values are written on every run of this method, whatever the version,
            // overwriting any earlier setting.
            ph.SetParameter("AUDITLOG_ENABLE", "1");
            ph.SetParameter("AUDITLOG_BACKLOG", "12");

            // The last argument is stored as the parameter's description text.
            ph.SetParameter("GOOGLE_MODEL", "gemini-1.5-flash-002", ParameterType.Internal, "https://cloud.google.com/vertex-ai/generative-ai/docs/learn/models");

            // When T38_VERSION is missing, the whole T.38 set is created with defaults and
            // descriptions. When it exists, only starts at or below 15.0.60903.0 have the optional
            // T.38 values blanked.
            if (ph.GetParameterValue("T38_VERSION") == null)
            {
                /* Added */
                ph.SetParameter("T38_VERSION", "0", ParameterType.Internal,
                    "Supported T.38 protocol version. Values: 0, 1, 2, 3, 4");
                ph.SetParameter("T38_BITRATE", "14400", ParameterType.Internal,
                    "Indicates the maximum fax transmission rate supported by the endpoint. Values: 33600, 31200, 28800, 26400, 24000, 21600, 19200, 14400, 12000, 9600, 7200, 4800, 2400");
                ph.SetParameter("T38_EC", "2", ParameterType.Internal,
                    "Indicates desired error correction scheme: none, redundancy or forward error correction. Values: 0, 1, 2");
                ph.SetParameter("T38_MAXBUF", "", ParameterType.Internal,
                    "Indicates the maximum number of octets that can be stored on the remote device before an overflow condition occurs. Valid range: 1024 - 4096");
                ph.SetParameter("T38_MAXDGRAM", "", ParameterType.Internal,
                    "The maximum size of the payload that can be accepted by the remote device. Valid range: 100-1024");
                ph.SetParameter("T38_MAXIFP", "", ParameterType.Internal,
                    "This parameter signals the maximum IFP frame size the offering endpoint is capable of accepting. Valid range: 40-1024");
                ph.SetParameter("T38_FILLBIT", "", ParameterType.Internal,
                    "Indicates the capability to remove and insert fill bits in Phase C, non-ECM data to reduce bandwidth.");
                ph.SetParameter("T38_MMR", "", ParameterType.Internal,
                    "Indicates the ability to convert to/from MMR from/to the line format for increasing the compression of the data and reducing the bandwidth in the packet network.");
                ph.SetParameter("T38_JBIG", "", ParameterType.Internal,
                    "Indicates the ability to convert to/from JBIG to reduce bandwidth.");
            }
            else if (_adjustFrom <= new Version("15.0.60903.0"))
            {
                ph.SetParameter("T38_MAXBUF", "");
                ph.SetParameter("T38_MAXDGRAM", "");
                ph.SetParameter("T38_MAXIFP", "");
                ph.SetParameter("T38_FILLBIT", "");
                ph.SetParameter("T38_MMR", "");
                ph.SetParameter("T38_JBIG", "");
            }

            /* Adjust needless 30 if it is default */
            if (_adjustFrom > new Version("20.0.5.164"))
                return;

            // Only the exact value "30" is replaced; any other setting is kept.
            if (ph.GetParameterValue(ParameterDefinitions.HideSystemExtensions.Name) == "30")
            {
                ph.SetParameter(ParameterDefinitions.HideSystemExtensions.Name, "542");
            }

            if (_adjustFrom > new Version("20.0.4.327"))
                return;

            ph.SetParameter("CHAT_INVALID_FILE_EXTS", ".ade, .adp, .apk, .bat, .cab, .chm, .cmd, .com, .cpl, .dll, .dmg, .exe, .hta, .ins, .isp, .jar, .js, .jse, .lib, .lnk, .mde, .msc, .msi, .msp, .mst, .nsh, .pif, .scr, .sct, .shb, .sys, .vb, .vbe, .vbs, .vxd, .wsc, .wsf, .wsh, .ps1, .ps1xml, .ps2, .ps2xml, .psc1, .psc2, .msh, .msh1, .msh2, .mshxml, .msh1xml, .msh2xml, .scf, .inf, .reg, .swf, .wmf, .bin, .sh, .zip, .rar, .7z, .gz, .html, .bz2, .tgz, .tbz, .txz, .tzst, .tar, .br, .xz, .zst, .pyo, .pyc, .app, .appimage, .application, .appx, .appxbundle, .command, .gadget, .htm, .ipa, .msix, .msixbundle, .perl, .phar, .pl, .py, .run, .shortcut, .so, .x86, .xlm, .ws, .dtd, .hxt, .mno, .svg, .svgz, .vml, .xht, .xhtml, .xsd, .xsf, .xsl, .xslt, .wsdl, .shtml, .pyz, .pyzw, .py3, .pyd, .pyi, .pyx, .ipynb");

            if (_adjustFrom > new Version("20.0.3.660"))
                return;

            ph.DeleteParameter("BACKUP_LICENSE");
            ph.DeleteParameter("BACKUP_FQDN");

            if (_adjustFrom > new Version("20.0.3.198"))
                return;

            ph.DeleteParameter("SETAVAILABLE");
            ph.DeleteParameter("SETAWAY");

            if (_adjustFrom > new Version("20.0.1.721"))
                return;

            // The report hour moves only when it is still 4.
            if (ph.GetParameterValue("SCHEDULED_REPORT_GENERATION_HOUR") == "4")
                ph.SetParameter("SCHEDULED_REPORT_GENERATION_HOUR", "23");

            if (_adjustFrom > new Version("20.0.1.483"))
                return;

            ph.DeleteParameter("MAILTEMPLATE_EXTWELCOME_CUSTOM");

            if (_adjustFrom > new Version("20.0.0.1510"))
                return;

            // Each of these parameters is written again with its current value, adding the
            // Internal type and a description; a parameter that does not exist stays absent.
            var value = ph.GetParameterValue("SEC_DEFENSE_PROGRAM");
            if (value != null)
                ph.SetParameter("SEC_DEFENSE_PROGRAM", value, ParameterType.Internal,
                    "A list of Blacklisted IP's are downloaded and imported to protect your installation from Malicious Attacks. Available options 0 disabled 1 enabled.");
            value = ph.GetParameterValue("ALLOWSOURCEASOUTBOUND");
            if (value != null)
                ph.SetParameter("ALLOWSOURCEASOUTBOUND", value, ParameterType.Internal,
                    "If 1 (on) PBX saves the source IP:port of last successful OK to REGISTER message and constructs target requests to that IP:port. If set to 0, ACK will be sent to IP:port specified in Contact header of 200/INV");
            value = ph.GetParameterValue("ALLOWSOURCEASOUTBOUNDVP");
            if (value != null)
                ph.SetParameter("ALLOWSOURCEASOUTBOUNDVP", value, ParameterType.Internal,
                    "Default 0 If 1 (on) PBX saves the source IP:port of last successful OK to REGISTER message and constructs target requests to that IP:port. If provider needs this to 1 to work.");
            value = ph.GetParameterValue("BILLFREQUENCY");
            if (value != null)
                ph.SetParameter("BILLFREQUENCY", value, ParameterType.Internal,
                    "If it is set to 5 and BILLINGROUNDUP is 0, billing will round up to the next 5 seconds. If BILLINGROUNDUP is 1, then BILLFREQUENCY value is in minutes");
            value = ph.GetParameterValue("MSRTPTOS");
            if (value != null)
                ph.SetParameter("MSRTPTOS", value, ParameterType.Internal,
                    "This parameter instructs the Media Server to mark all the packets it generates with a value between 0 and 63 in the DSCP field in the IP Header. Default Value: 0 - Valid Values: 0-63");
            value = ph.GetParameterValue("SIPINTERFACEIP");
            if (value != null)
                ph.SetParameter("SIPINTERFACEIP", value, ParameterType.Internal,
                    "IP Address that phone system server will use in all SIP negotiations. If IP is specified (must be present on stack) and parameter SINGLE_SIP_IP is set to 1");

            // From here on the gates use >=, so a start exactly at a threshold version skips the
            // change below it, unlike the gates above.
            if (_adjustFrom >= new Version("20.0.0.1314"))
                return;

            var obsoleteParameters = new[]
            {
                "LASTHOSTINGADMINUPDATED",
                "ADMIN_ACQUAINTANCE",
                "HOSTING_ADMIN_LOGIN",
                "HOSTING_ADMIN_PASSWORD_SALT",
                "HOSTING_ADMIN_PASSWORD_HASH",
                "HOSTING_ADMIN_EMAIL",
                "WEBSERVERUSER",
                "WEBSERVERSALT",
                "WEBSERVERHASH",
                "WEBSERVERPASSWORD",
                "ELECTRON_WIN_VERSION",
                "ELECTRON_WIN_INSTALLER",
                "ELECTRON_MAC_VERSION",
                "ELECTRON_MAC_INSTALLER",
                "ELECTRON_WIN_INSTALLER_URL",
                "ELECTRON_MAC_INSTALLER_URL",
                "IPPHONE_MULTI_FIRMWARES",
                "MAILTEMPLATE_USERLOGIN_CUSTOM",
                "MAILTEMPLATE_EXTWELCOME_CUSTOM",
                "MAILTEMPLATE_NEWMISSEDCALL_CUSTOM",
                "MAILTEMPLATE_VMAIL_CUSTOM",
                "MAILTEMPLATE_ANTIHACKINGIPBLACKLISTED_CUSTOM",
                "MAILTEMPLATE_BLOCKEDCOUNTRIES_CUSTOM",
                "MAILTEMPLATE_CONFERENCE_CUSTOM",
                "MAILTEMPLATE_CONFERENCECANCELLED_CUSTOM",
                "MAILTEMPLATE_WEBMEETING_CUSTOM",
                "MAILTEMPLATE_WEBMEETINGREMINDER_CUSTOM",
                "MAILTEMPLATE_DNSFAILURE_CUSTOM",
                "MAILTEMPLATE_EMERGENCYCALL_CUSTOM",
                "MAILTEMPLATE_FAX_CUSTOM",
                "MAILTEMPLATE_IPBLACKLISTED_CUSTOM",
                "MAILTEMPLATE_LICENSELIMITREACHED_CUSTOM",
                "MAILTEMPLATE_QUEUELOSTCALL_CUSTOM",
                "MAILTEMPLATE_QUEUEEVENTCALLBACK_CUSTOM",
                "MAILTEMPLATE_QUEUEFAILCALLBACK_CUSTOM",
                "MAILTEMPLATE_QUEUEONSLA_CUSTOM",
                "MAILTEMPLATE_RECQUOTA_REACHED_CUSTOM",
                "MAILTEMPLATE_REGISTRATIONSTATUS_CUSTOM",
                "MAILTEMPLATE_REPORTS_CUSTOM",
                "MAILTEMPLATE_RESTORECOMPLETE_CUSTOM",
                "MAILTEMPLATE_STUNRESOLUTIONFAILS_CUSTOM",
                "MAILTEMPLATE_TRUNKERROR_CUSTOM",
                "MAILTEMPLATE_TRUNKFAILOVER_CUSTOM",
                "MAILTEMPLATE_TRUNKSTATUS_CUSTOM",
                "MAILTEMPLATE_VMQUOTA_REACHED_CUSTOM",
                "MAILTEMPLATE_BACKUPFAILED_CUSTOM",
                "MAILTEMPLATE_MINFREESIZE_CUSTOM",
                "MAILTEMPLATE_RECSYNC_SUCCESS_CUSTOM",
                "MAILTEMPLATE_RECSYNC_FAILED_CUSTOM",
                "MAILTEMPLATE_WEBMEETINGCANCELLED_CUSTOM",
                "MAILTEMPLATE_WMMEETING_REPORT_CUSTOM",
                "MAILTEMPLATE_FAILOVER_COMPLETE_CUSTOM",
                "MAILTEMPLATE_STOPPED_SERVICES_CUSTOM",
                "MAILTEMPLATE_BACKUPSUCCESS_CUSTOM",
                "MAILTEMPLATE_SUPPORTINFO_FAILED_CUSTOM",
                "MAILTEMPLATE_SUPPORTINFO_SUCCESS_CUSTOM",
                "MAILTEMPLATE_PUBLICIP_CHANGED_CUSTOM",
                "MAILTEMPLATE_SSLRENEWAL_SUCCESS_CUSTOM",
                "MAILTEMPLATE_SSLRENEWAL_FAILED_CUSTOM",
                "MAILTEMPLATE_PASSWORDRECOVERY_CUSTOM",
                "MAILTEMPLATE_UPDATEISAVAILABLE_CUSTOM",
                "MAILTEMPLATE_SPUPDATEDEBIANSUCCESS_CUSTOM",
                "MAILTEMPLATE_SPUPDATEDEBIANFAILED_CUSTOM",
                "MAILTEMPLATE_SMTPTESTSUCCESS_CUSTOM",
                "MAILTEMPLATE_UPDATE_SUCCESSFUL_CUSTOM",
                "MAILTEMPLATE_UPDATE_FAILED_CUSTOM",
                "MAILTEMPLATE_RPSLOGIN_CUSTOM"
            };
            // Each name in the obsolete list is deleted in turn; these cover hosting admin, web
            // server, desktop installer and custom mail template parameters.
            foreach (var name in obsoleteParameters)
            {
                ph.DeleteParameter(name);
            }

            if (_adjustFrom >= new Version("20.0.0.823"))
                return;

            ph.DeleteParameter("SEC_MIN_TLS_VERSION");
            /* Used instead of SEC_MIN_TLS_VERSION
             * "SEC_TLS_PROTOCOLS", "TLSv1.2", ParameterType.Internal, "Supported TLS versions. Example: TLSv1 TLSv1.1 TLSv1.2"
             * (Added at 15.0.57020.0)
            */

            if (_adjustFrom >= new Version("20.0.0.649"))
                return;

            ph.DeleteParameter("MS_CALLRECORDING_COMPRESSION");
            ph.DeleteParameter("DISABLE_OUTBOUND_IN_OOH");

            if (_adjustFrom >= new Version("20.0.0.544"))
                return;

            // Only a parameter for which GetParameterByName returns null gets the 75 percent
            // default, so an existing value is kept.
            if (ph.GetParameterByName("SEND_EMAIL_WHEN_VMQUOTA_REACHED") == null)
                ph.SetParameter("SEND_EMAIL_WHEN_VMQUOTA_REACHED", "75", ParameterType.Internal,
                    "percent of used voicemail quota for sending notification e-mail");
            if (ph.GetParameterByName("SEND_EMAIL_WHEN_RECQUOTA_REACHED") == null)
                ph.SetParameter("SEND_EMAIL_WHEN_RECQUOTA_REACHED", "75", ParameterType.Internal,
                    "percent of used recordings quota for sending notification e-mail");

            if (ph.GetParameterByName("VMAIL_TRANSCRIBE_UNLIMITED") == null)
                ph.SetParameter("VMAIL_TRANSCRIBE_UNLIMITED", "1");

            /* Added with 15.0.9 or later */
            if (_adjustFrom >= new Version("18.0.7.351"))
                return;

            // The welcome e-mail attachment flag is turned off only when it is exactly "1".
            if (ph.GetParameterValue("ATTACH_3CXCONFIG_WELCOMEEMAIL") == "1")
                ph.SetParameter("ATTACH_3CXCONFIG_WELCOMEEMAIL", "0");

            if (_adjustFrom >= new Version("18.0.5.310"))
                return;

            if (ph.GetParameterValue("CHAT_VALID_FILE_EXTS") != null)
                ph.DeleteParameter("CHAT_VALID_FILE_EXTS");

            /* Technical tasks */
            if (_adjustFrom >= new Version("18.0.4.800")) /* 15.5.9442.14 */
                return;

            if (ph.GetParameterValue("MULTICOMPANYMODE") == null)
                ph.SetParameter("MULTICOMPANYMODE", "0", ParameterType.Internal,
                    "Multi-Company Mode (MCM) provides the ability to isolate groups from calling within each other");

            if (_adjustFrom >= new Version("18.0.0.1691"))
                return;

            ph.SetParameter("TEAMS_FQDN", "sip.pstnhub.microsoft.com");
            ph.SetParameter("TEAMS_SBC_TLS_PORT", "5062");

            if (_adjustFrom >= new Version("18.0.0.1225"))
                return;

            ph.SetParameter("ALLOW_MYPHONE_WEBRTC_ENDPOINT", "1");

            //From 18.0.0.1187
            if (_adjustFrom >= new Version("18.0.0.1187"))
                return;

            ph.DeleteParameter("MSEXCH_SPECIALMENU");
            ph.DeleteParameter("MSE_ADDRESS");
            ph.DeleteParameter("MSE_USEIVR");

            if (_adjustFrom >= new Version("18.0.0.1167"))
                return;

            // An IVR that uses the exchange option or has IVRTYPE "4" is switched to IVRTYPE "0"
            // with the option off, and saved.
            using var ivrList = ph.GetIVRs().GetDisposer();
            foreach (var ivr in ivrList)
            {
                if (ivr.UseMSExchange || ivr.GetPropertyValue("IVRTYPE") == "4")
                {
                    ivr.UseMSExchange = false;
                    ivr.SetProperty("IVRTYPE", "0");
                    ivr.Save();
                }
            }

            if (_adjustFrom >= new Version("18.0.0.1053"))
                return;

            // DISABLE_IPV6_CONSOLE_RESTRICTIONS is set only when the phone system's FQDN check
            // passes and the IP service reports IPv6 addresses.
            if (ph.Is3CXFQDN())
            {
                if (new IpUpdater.IpService(logger).GetIpAddresses().HaveIPv6Addresses)
                {
                    ph.SetParameter("DISABLE_IPV6_CONSOLE_RESTRICTIONS", "1");
                }
            }

            //From 18.0.0.948
            if (_adjustFrom >= new Version("18.0.0.948"))
                return;

            // Removes the first GSM entry from each codec list and rewrites the list only when one
            // was found. Example: "PCMU GSM G722" becomes "PCMU G722".
            var arr = (ph.GetParameterValue("MS_LOCAL_CODEC_LIST") ?? "").Split(' ').ToList();
            if (arr.Remove("GSM"))
            {
                ph.SetParameter("MS_LOCAL_CODEC_LIST", string.Join(' ', arr));
            }
            arr = (ph.GetParameterValue("MS_EXTERNAL_CODEC_LIST") ?? "").Split(' ').ToList();
            if (arr.Remove("GSM"))
            {
                ph.SetParameter("MS_EXTERNAL_CODEC_LIST", string.Join(' ', arr));
            }

            if (_adjustFrom >= new Version("18.0.0.875"))
                return;

            ph.SetParameter("WEBMEETING_VERSION", "12");
            ph.SetParameter("WEBMEETING_ROUTER", "wmr.example");

            if (_adjustFrom >= new Version("18.0.0.665"))
                return;

            ph.DeleteParameter("GCM_AUTH");
            ph.DeleteParameter("GCM_SENDERID");

            //From 15.5.9099.5
            if (_adjustFrom >= new Version("16.0.6.285"))
                return;

            // The maintenance interval changes only when it is still 1440.
            if (ph.GetParameterValue("MAINTENANCE_CHECK_INTERVAL") == "1440")
                ph.SetParameter("MAINTENANCE_CHECK_INTERVAL", "60");

            if (_adjustFrom >= new Version("16.0.3.561"))
                return;

            ph.SetParameter("REPORT_ROW_LIMIT", "20000");

            //From 15.5.7962.1 version
            if (_adjustFrom >= new Version("16.0.0.959"))
                return;

            ph.DeleteParameter("MAILTEMPLATE_CONFERENCE_CUSTOM");
            ph.DeleteParameter("MAILTEMPLATE_WEBMEETING_CUSTOM");

            //15.5.6768.3
            if (_adjustFrom >= new Version("15.5.6768.3"))
                return;

            ph.SetParameter("TNL_CLIENT_LISTEN_INTERFACE", "");

            /* Remove FAXLOGGINGLEVEL -- 15.5.6398.3 */
            if (_adjustFrom >= new Version("15.5.6398.3"))
                return;

            ph.DeleteParameter("FAXLOGGINGLEVEL");

            //15.5.5734.1
            if (_adjustFrom <= new Version("15.0.55450.0"))
            {
                // The last step uses <=; it is reached only by starts below 15.5.6398.3 that are
                // also at or below 15.0.55450.0.
                ph.SetParameter("MINVOICEMAILDURATION", "2");
            }
        }

        /// <summary>
        /// For systems that started before 15.5.5734.2, sets DIRECT_FROM_IVR to "0" on the DN named
        /// by HOTELIVR, when that DN exists.
        /// </summary>
        private void AdjustHotelIvr()
        {
            //15.5.5734.2
            if (_adjustFrom >= new Version("15.5.5734.2")) return;

            var hotelIvr = _phoneSystem.GetParameterValue("HOTELIVR");
            if (string.IsNullOrEmpty(hotelIvr)) return;

            using var ivr = _phoneSystem.GetDNByNumber(hotelIvr);
            if (ivr != null)
            {
                ivr.SetProperty("DIRECT_FROM_IVR", "0");
                ivr.Save();
            }
        }

        private void AdjustQueueManagers()
        {
            //From 15.5.5708.1
            if (_adjustFrom >= new Version("15.5.0.0")) return;

            logger.LogInformation("Adjusting queue managers");
            using var queues = _phoneSystem.GetQueues().GetDisposer();
            foreach (var q in queues)
            {
                var queueManagers = q.GetPropertyValue("QUEUE_EXTS_MANAGERS");
                if (string.IsNullOrEmpty(queueManagers))
                    continue;
                var managers = new List<QueueManager>();

                if (q.QueueManagers.Length == 0)
                {
                    // Entries are split, trimmed and de-duplicated, and numbers with no DN are
                    // dropped. Example: " 100, 101,,100" gives managers for 100 and 101.
                    var managersNames = queueManagers.Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim()).Distinct();

                    foreach (var name in managersNames)
                    {
                        DN m = _phoneSystem.GetDNByNumber(name);
                        if (m != null)
                            managers.Add(q.CreateManager(m));
                    }

                    q.QueueManagers = managers.ToArray();
                }

                q.DeleteProperty("QUEUE_EXTS_MANAGERS");
                q.Save();
                logger.LogInformation("Managers of queue {Number}:{Name} has been adjusted", q.Number, q.Name);
            }
        }

        internal void AdjustQuickMeetings()
        {
            /* Real code added for 16.0.0.939 as AdjustWebMeetings() */

            if (_adjustFrom >= new Version("20.0.1.525"))
                return;

            logger.LogInformation("Adjusting quick meetings");
            using var reports = _phoneSystem.InitializeStatistics("S_SCHEDULEDCONF").GetDisposer();

            logger.LogInformation("Number of records: {Count}", reports.Length);
            var updated = new List<Statistics>();
            foreach (var s in reports)
            {
                try
                {
                    var data = s["pv_meeting_objects"];
                    if (string.IsNullOrEmpty(data)) continue;

                    var affectedRecord2 = false;

                    var affectedRecord3 = false;

                    var affectedRecord4 = false;

                    var hasMultiTargets = false;

                    var target = s["target"];
                    // A comma in the target, or stats or reports data found later, marks the
                    // record for target trimming. Trim removes commas only at the ends, so
                    // ",100,101," becomes "100,101" while inner commas stay.
                    if (target.Contains(','))
                    {
                        hasMultiTargets = true;
                    }

                    // A record whose content cannot be deserialised is skipped with a warning and
                    // left unchanged.
                    var meetingObj = MeetingSerializer.Deserialize(data);
                    if (meetingObj == null)
                    {
                        logger.LogWarning("Cannot deserialize content of stat.ID={Value}", s.ID);
                        continue;
                    }

                    // Any record whose meeting data contains a "pbx_link" key is marked for
                    // re-serialisation.
                    if (data.Contains("\"pbx_link\""))
                    {
                        affectedRecord2 = true;
                    }

                    var mp = meetingObj.MeetingParams;
                    if (mp?.QuickMeeting == 1)
                    {
                        if (mp.ForceModerator == 1)
                        {
                            mp.ForceModerator = 0;
                            affectedRecord2 = true;
                        }
                    }

                    if (meetingObj.MeetingParams?.QuickMeeting == 1)
                    {
                        // A quick meeting with no PIN, or with a meeting type other than 1, gets
                        // type 1 and its own record name as PIN.
                        if (string.IsNullOrEmpty(s["pin"]) || s["pv_meeting_type"] != "1")
                        {
                            affectedRecord3 = true;
                        }
                    }

                    if (!String.IsNullOrEmpty(s["pv_external_user"]) || !String.IsNullOrEmpty(s["pv_external_pass"]))
                    {
                        affectedRecord4 = true;
                    }

                    if (meetingObj.MeetingParams != null)
                    {
                        if (!meetingObj.MeetingParams.ClickToCall.HasValue)
                        {
                            meetingObj.MeetingParams.ClickToCall = 0;
                            affectedRecord2 = true;
                        }
                    }

                    if (!String.IsNullOrEmpty(s["pv_stats"]) || !String.IsNullOrEmpty(s["pv_reports"]))
                    {
                        hasMultiTargets = true;
                    }

                    if (hasMultiTargets || affectedRecord2 || affectedRecord3 || affectedRecord4)
                    {
                        // clearall runs first, and then only the fields for the reasons found are
                        // written.
                        s.clearall();
                        if (affectedRecord2)
                        {
                            s["pv_meeting_objects"] = MeetingSerializer.Serialize(meetingObj);
                        }

                        if (hasMultiTargets)
                        {
                            s["target"] = target.Trim(',');
                            s["pv_stats"] = "";
                            s["pv_reports"] = "";
                        }

                        if (affectedRecord3)
                        {
                            s["pv_meeting_type"] = "1";
                            s["pin"] = s.GetName();
                        }

                        if (affectedRecord4)
                        {
                            s["pv_external_user"] = "";
                            s["pv_external_pass"] = "";
                        }
                        updated.Add(s);

                    }
                }
                catch (Exception ex)
                {
                    logger.LogException(ex);
                }
            }

            if (updated.Count > 0)
            {
                CollectionTransactionsHelper.OMSave(updated);
            }
        }

        /// <summary>
        /// Runs after every update. After the older prefix-based pass, it appends blocked country
        /// codes in numbered batches recorded in CURRENT_COUNTRIES_VERSION. Batch 1 adds one code,
        /// and batch 2 adds eight more for starts before 18.0.5.419. Each code is added twice, once
        /// after INTERNATIONALPREFIX and once after '+'. Finally, an international prefix of 009
        /// becomes 00 for starts before 18.0.4.454.
        /// </summary>
        private void AdjustCountryCodes()
        {
            AdjustCountryCodesOld();

            // A missing or non-numeric CURRENT_COUNTRIES_VERSION counts as 0 batches applied.
            if (!int.TryParse(_phoneSystem.GetParameterValue("CURRENT_COUNTRIES_VERSION"), out var removedCountryCodes))
                removedCountryCodes = 0;

            // Nothing is appended unless Countries.Version is above the stored batch count.
            if (Countries.Version > removedCountryCodes)
            {
                var internationalCode = _phoneSystem.GetParameterValue("INTERNATIONALPREFIX");
                var notAllowed = _phoneSystem.GetParameterValue("NOTALLOWED_COUNTRYCODES");

                // 15.5.9135.1 removes codes in move to Webroot service
                if (removedCountryCodes == 0)
                {
                    // Example with prefix 00 and existing list "00123": the result is "00123,
                    // 00383, +383". A missing list gives a value that begins with ", " because
                    // null interpolates as empty.
                    notAllowed = $"{notAllowed}, {internationalCode}383, +383";
                    removedCountryCodes++;
                }

                // 15.5.9208.7 removes codes in july 2022
                if (removedCountryCodes == 1 && _adjustFrom < new Version("18.0.5.419"))
                {
                    notAllowed = $"{notAllowed}, {internationalCode}800, +800";
                    notAllowed = $"{notAllowed}, {internationalCode}808, +808";
                    notAllowed = $"{notAllowed}, {internationalCode}888, +888";
                    notAllowed = $"{notAllowed}, {internationalCode}991, +991";
                    notAllowed = $"{notAllowed}, {internationalCode}999, +999";
                    notAllowed = $"{notAllowed}, {internationalCode}1721, +1721";
                    notAllowed = $"{notAllowed}, {internationalCode}1658, +1658";
                    notAllowed = $"{notAllowed}, {internationalCode}5996, +5996";

                    removedCountryCodes++;
                }

                _phoneSystem.SetParameter("NOTALLOWED_COUNTRYCODES", notAllowed);
                // Stores the batch count reached, so a later run appends only newer batches.
                _phoneSystem.SetParameter("CURRENT_COUNTRIES_VERSION", removedCountryCodes.ToString());
            }

            if (_adjustFrom >= new Version("18.0.4.454"))
                return;

            // Only the exact prefix 009 is changed.
            if (_phoneSystem.GetParameterValue("INTERNATIONALPREFIX") == "009")
                _phoneSystem.SetParameter("INTERNATIONALPREFIX", "00");
        }

        /// <summary>
        /// Rewrites NOTALLOWED_COUNTRYCODES so the fixed REMOVED_CODES entries are present after
        /// INTERNATIONALPREFIX and remaining entries carry that prefix. It returns early when the
        /// prefix or list is empty, when the list already looks converted, or when no REMOVED_CODES
        /// entry is listed. The finally block refreshes the country codes after every exit from the
        /// try block, including its early return, but not after the returns before it.
        /// </summary>
        private void AdjustCountryCodesOld()
        {
            logger.LogInformation("Adjusting country codes");

            /*
             * Adjusting process could be described as follows:
             * 1)Get intCode
             * 2)Get notAllowed
             * 3)If at least one notAllowed entry starts with intCode, then consider the system as just adjusted and exit
             * 4)For every notAllowed entry that has not intCode in the beginning - prepend that intCode to it
             */

            var intCode = _phoneSystem.GetParameterValue("INTERNATIONALPREFIX");

            if (string.IsNullOrEmpty(intCode))
            {
                logger.LogInformation("INTERNATIONALPREFIX is not specified - do nothing");
                return;
            }

            logger.LogInformation("INTERNATIONALPREFIX is set to '{Value}'", intCode);

            var notAllowed = _phoneSystem.GetParameterValue("NOTALLOWED_COUNTRYCODES");

            if (string.IsNullOrEmpty(notAllowed))
            {
                logger.LogInformation("Cannot adjust NOTALLOWED_COUNTRYCODES. Parameter is empty");
                return;
            }

            // Splits on commas without trimming, so entries keep any spaces around them.
            var notAllowedList = new HashSet<string>(notAllowed.Split(',', StringSplitOptions.RemoveEmptyEntries));

            var firstCode = notAllowedList.FirstOrDefault();

            // A first entry that starts with '+' marks the list as converted; the first entry is
            // taken from the set's enumeration order.
            if (firstCode?[0] == '+')
            {
                logger.LogInformation("NOTALLOWED_COUNTRYCODES already adjusted.");
                return;
            }

            if (firstCode?.StartsWith(intCode, StringComparison.Ordinal) == true)
            {
                // Example: prefix 011 and first entry 011123 give country code 123; if +123 is
                // also listed, the list counts as converted.
                var countryCode = firstCode[intCode.Length..];

                if (notAllowedList.Contains("+" + countryCode))
                {
                    logger.LogInformation("NOTALLOWED_COUNTRYCODES already adjusted.");
                    return;
                }
            }

            try
            {
                const string REMOVED_CODES = "00870,00871,00873,00874,00875,00876,00877,00878,00879,00881,00882,00883,00979";
                var removedCountryCodes = REMOVED_CODES.Split(',');

                logger.LogInformation("There are {Count} country codes are specified", notAllowedList.Count);

                var withRemovedCountryCodes = notAllowedList.Except(removedCountryCodes);

                // Equal counts mean no REMOVED_CODES entry was in the list, so nothing is
                // rewritten.
                if (withRemovedCountryCodes.Count() == notAllowedList.Count)
                {
                    logger.LogInformation("NOTALLOWED_COUNTRYCODES already adjusted.");
                    return;
                }

                //test for michigan case.
                var wrongCodes = withRemovedCountryCodes.Where(x => !x.StartsWith(intCode, StringComparison.Ordinal));

                HashSet<string> work;

                // When some remaining entries lack the prefix, only those entries go into the new
                // list, each with its first two characters replaced by the prefix; entries that
                // already had the prefix are not carried over. Example: prefix 011 and entry 00123
                // give 011123.
                if (wrongCodes.Any())
                {
                    logger.LogInformation("{Count} wrong old codes detected", wrongCodes.Count());
                    work = new HashSet<string>();
                    foreach (var code in wrongCodes)
                    {
                        work.Add(string.Concat(intCode, code.AsSpan(2)));
                    }
                }
                else
                {
                    // When every remaining entry already carries the prefix, all of them are kept
                    // unchanged.
                    logger.LogInformation("Old codes are ok, only just recently added by SP/restore should be adjusted");
                    work = new HashSet<string>(withRemovedCountryCodes);
                }

                // Each REMOVED_CODES entry is added back with its first two characters replaced by
                // the prefix; with prefix 00, the entries come back unchanged.
                foreach (var removed in removedCountryCodes)
                {
                    work.Add(string.Concat(intCode, removed.AsSpan(2)));
                }

                // Joined with plain commas; the HashSet's order decides the order written.
                _phoneSystem.SetParameter("NOTALLOWED_COUNTRYCODES", string.Join(",", work));

                logger.LogInformation("Adjusting country codes is finished");
            }
            finally
            {
                try
                {
                    logger.LogInformation("Call RefreshCountryCodes()");
                    // A failure here is logged and never propagates.
                    CountryExitCodeConverter.RefreshCountryCodes(_phoneSystem);
                }
                catch (Exception ee)
                {
                    logger.LogError(ee, "RefreshCountryCodes throws an exception");
                }
            }
        }

        private void AdjustPhoneTemplates()
        {
            if (_adjustFrom >= new Version("18.0.6.359"))
                return;

            /* desk5x adjust added: v.15.5.5365.1
             * Yealink T41 "yealinkT4x.ph.xml" -->  "yealinkT4xeol.ph.xml"
             * Yealink T42 "yealinkT4x.ph.xml" -->  "yealinkT4xeol.ph.xml"
             * Yealink T46 "yealinkT4x.ph.xml" -->  "yealinkT4xeol.ph.xml"
             * Yealink T48 "yealinkT4x.ph.xml" -->  "yealinkT4xeol.ph.xml"
             * Yealink T52S "yealinkT4xeol.ph.xml" -->  "yealinkT4x.ph.xml"
             * Yealink T54S "yealinkT4xeol.ph.xml" -->  "yealinkT4x.ph.xml"
             * Yealink T56A "yealinkT5xeol.ph.xml" -->  "yealinkT5x.ph.xml"
             * Yealink CP860 "yealinkcp.ph.xml" -->  "yealinkcpeol.ph.xml"
             * Yealink CP960 "yealinkcpeol.ph.xml" -->  "yealinkcp.ph.xml"
             * Yealink CP920 "yealinkcpeol.ph.xml" -->  "yealinkcp.ph.xml"
             * Yealink T27P "yealinkT4x.ph.xml" -->  "yealinkT4xeol.ph.xml"
             * Yealink T29G "yealinkT4x.ph.xml" -->  "yealinkT4xeol.ph.xml"
             */

            /* Snom adjust */
            var oldTemplateToTemplate = new Dictionary<string, (string TemplateFilename, string[] ProvisioningFilename)>
            {
                // Keyed by the device's current template file. A device moves only when its model
                // name in ProvisioningFilename2 is listed. Some pairs point both ways, but each
                // device is looked up once, so a moved device is not moved back in the same pass.
                ["yealinkT4x.ph.xml"] = (
                    "yealinkT4xeol.ph.xml", new[] { "Yealink T41", "Yealink T42", "Yealink T46", "Yealink T48", "Yealink T27P", "Yealink T29G" }),
                ["yealinkT4xeol.ph.xml"] =
                    ("yealinkT4x.ph.xml", new[] { "Yealink T52S", "Yealink T54S" }),
                ["yealinkT5xeol.ph.xml"] =
                    ("yealinkT5x.ph.xml", new[] { "Yealink T56A" }),
                ["yealinkcp.ph.xml"] =
                    ("yealinkcpeol.ph.xml", new[] { "Yealink CP860" }),
                ["yealinkcpeol.ph.xml"] =
                    ("yealinkcp.ph.xml", new[] { "Yealink CP960", "Yealink CP920" }),
                ["fanvil_doorphone.ph.xml"] =
                    ("fanvil_eoldoorphone.ph.xml", new[] { "Fanvil iW30" }),
                ["snom.ph.xml"] = /* old to: new */
                    ("snom_eol.ph.xml",
                        new[] { "Snom 300", "Snom 320", "Snom 360", "Snom 370", "Snom 820", "Snom 821", "Snom 870", "Snom PA1", "Snom MP" }),
                ["snom_eol.ph.xml"] =
                    ("snom.ph.xml", new[] { "Snom D120", "Snom D305", "Snom D375", "Snom 710", "Snom 720", "Snom D745", "Snom 760" })
            };

            // Thresholds for the nested rules below; the inner rules need progressively older
            // starts.
            var tempVerTowo5 = new Version("16.0.5.539"); // 15.5.9211.2 snom adjust
            var tempVer15562 = new Version("15.5.6100.2");

            string[] oldList = { "Polycom VVX 101", "Polycom VVX 201", "Polycom VVX 301", "Polycom VVX 311",
            "Polycom VVX 401", "Polycom VVX 411", "Polycom VVX 501", "Polycom VVX 601"
            };
            try
            {
                var updated = new List<Extension>();
                using (var extensions = _phoneSystem.GetExtensions().GetDisposer())
                {
                    foreach (var ext in extensions)
                    {
                        var adjusted = false;
                        var devices = ext.PhoneDevices;

                        foreach (var device in devices)
                        {
                            // A device whose ProvisioningFilename is "1" is left alone by every
                            // rule.
                            if (device.ProvisioningFilename == "1") continue;

                            if (oldTemplateToTemplate.TryGetValue(device.TemplateFilename, out var value))
                                if (value.ProvisioningFilename.Contains(device.ProvisioningFilename2))
                                {
                                    logger.LogDebug(
                                        "Extension {Number}: device: {Mac}, template: {Filename} will be adjusted",
                                        ext.Number, device.MAC, device.TemplateFilename);
                                    device.TemplateFilename = value.TemplateFilename;
                                    adjusted = true;
                                }

                            /* Added v15.5.4585.3 adjust for fanvileol.ph.xml added new and removed old */
                            if (_adjustFrom < new Version("18.0.2.147"))
                            {
                                // The older rules run after the map and see any template it just
                                // set.
                                if (device.TemplateFilename == "fanvil.ph.xml"
                                    && (device.ProvisioningFilename2 == "Fanvil X3"
                                        || device.ProvisioningFilename2 == "Fanvil X5" || device.ProvisioningFilename2 == "Fanvil X1")
                                   )
                                {
                                    logger.LogDebug(
                                        "Extension {Number}: device: {Name}:{Mac}, template: {Filename} will be adjusted",
                                        ext.Number, device.ProvisioningFilename2, device.MAC, device.TemplateFilename);
                                    device.TemplateFilename = "fanvileol.ph.xml";
                                    adjusted = true;
                                }

                                /* Added v15.5.4585.3 adjust for polycom EOL added new and removed old */
                                if (_adjustFrom < tempVerTowo5)
                                {
                                    /* Added v15.5.5200.3 adjust for polycom EOL added new and removed old */
                                    if (device.TemplateFilename == "polycomvvx.ph.xml" && oldList.Contains(device.ProvisioningFilename2))
                                    {
                                        logger.LogDebug(
                                            "Extension {Number}: device: {Mac}, template: {Filename} will be adjusted",
                                            ext.Number, device.MAC, device.TemplateFilename);
                                        // Models in oldList on their old template move to the
                                        // _gen2 template. The else branch below runs only for
                                        // devices this rule did not move.
                                        device.TemplateFilename = "polycomvvx_gen2.ph.xml";
                                        adjusted = true;
                                    }
                                    /* Added v15.5.6027.1 adjust for snom template added new and removed old */
                                    else if (_adjustFrom < tempVer15562)
                                    {
                                        if (device.TemplateFilename == "snom300.ph.xml" ||
                                            device.TemplateFilename == "snom710.ph.xml")
                                        {
                                            logger.LogDebug(
                                                "Extension {Number}: device: {Mac}, template: {Filename} will be adjusted",
                                                ext.Number, device.MAC, device.TemplateFilename);
                                            device.TemplateFilename = "snom.ph.xml";
                                            adjusted = true;
                                        }

                                        // This rule changes the model name itself, not the
                                        // template.
                                        if (device.ProvisioningFilename2 == "Snom 725")
                                        {
                                            device.ProvisioningFilename2 = "Snom 725/D725";
                                            adjusted = true;
                                        }
                                    }
                                }
                            }
                        }

                        if (adjusted)
                        {
                            // The device array read above was edited in place and is assigned back
                            // so the extension holds the changes.
                            ext.PhoneDevices = devices;
                            updated.Add(ext);
                        }
                    }

                    if (updated.Count > 0)
                    {
                        CollectionTransactionsHelper.OMSave(updated);
                    }

                    // Returning here still disposes the extensions through the using block; the
                    // file clean-up below runs only for starts before 15.5.6100.2.
                    if (_adjustFrom >= tempVer15562) //15.5.6027.1 rem old:snom300, snom710
                        return;
                    try
                    {
                        var instanceFolder = PathUtils.GetAppDataInstancePath();
                        var phoneTemplFolder =
                            Path.Combine(instanceFolder, "Data", "Http", "Templates", "phones");
                        var snom300 = Path.Combine(phoneTemplFolder, "snom300.ph.xml");
                        var snom710 = Path.Combine(phoneTemplFolder, "snom710.ph.xml");
                        logger.LogInformation("Deleting old snom templates");
                        if (File.Exists(snom300))
                            File.Delete(snom300);
                        if (File.Exists(snom710))
                            File.Delete(snom710);

                        // A second copy of the templates lives in a folder next to the instance
                        // folder, resolved through "..".
                        var webrootPhoneTemplFolder = Path.GetFullPath(Path.Combine(instanceFolder, "..", "Data", "Http",
                            "Templates", "phones"));
                        var snom300_2 = Path.Combine(webrootPhoneTemplFolder, "snom300.ph.xml");
                        if (File.Exists(snom300_2))
                            File.Delete(snom300_2);
                        var snom710_2 = Path.Combine(webrootPhoneTemplFolder, "snom710.ph.xml");
                        if (File.Exists(snom710_2))
                            File.Delete(snom710_2);
                    }
                    catch (Exception exception)
                    {
                        // File errors are logged on their own; the device changes were saved
                        // before this block.
                        logger.LogException(exception);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        /// <summary>
        /// For systems that started before 15.5.4901.2, upgrades each non-hotdesking extension's
        /// SHARED_BLFS XML to version 1. Line keys for the extension are inserted at the front and
        /// existing keys are shifted up. The number of line keys comes from the device models
        /// through linesByOldModel. Errors are logged, but one failure stops the remaining
        /// extensions.
        /// </summary>
        private void AdjustPhoneDevices()
        {
            /* Added "SHARED_BLFS" adjust - 15.5.6132.1 (adjust BLF's for all new KeyMap types) */
            /* Added fix for null VariableValue  15.5.5364.1 */
            /* Added moving PhoneDevice from PD table to SHARED_BLFS param v.1 - 15.5.4901.2 */
            /* v.2 - 15.5.4995.1 */
            if (_adjustFrom >= new Version("15.5.4901.2")) return;

            // Line keys per model name; a model that is not listed counts as 0.
            var linesByOldModel = new Dictionary<string, int>()
            {
                { "Fanvil X5", 2 }, { "Fanvil X5S", 2 }, { "Fanvil X6", 2 },
                { "Htek UC802", 2 }, { "Htek UC803", 2 }, { "Htek UC902", 2 }, { "Htek UC903", 2 }, { "Htek UC923", 2 }, { "Htek UC924", 2 }, { "Htek UC926", 2 },
                { "Htek UC804", 4 }, { "Htek UC804G", 4 }, { "Htek UC804T", 4 },
                { "Htek UC806", 4 }, { "Htek UC806G", 4 }, { "Htek UC806T", 4 }, { "Htek UC840", 4 }, { "Htek UC842", 4 }, { "Htek UC860", 4 }, { "Htek UC862", 4 },
                { "Snom 300", 2 }, { "Snom D305", 2 }, { "Snom D315", 2 },
                { "Snom 320", 2 }, { "Snom 360", 2 }, { "Snom 370", 2 }, { "Snom 710", 2 }, { "Snom 712", 2 }, { "Snom 715/D715", 2 }, { "Snom 720", 2 },
                { "Snom 725", 2 }, { "Snom 760", 2 }, { "Snom 820", 2 }, { "Snom 821", 2 }, { "Snom 870", 2 },
                { "Snom D345", 2 }, { "Snom D375", 2 }, { "Snom D745", 2 }, { "Snom D765", 2 },
                { "Snom PA1", 2 }, { "Snom MP", 2 },
                { "Yealink T19", 2 }, { "Yealink T20", 2 }, { "Yealink T21", 2 },
                { "Yealink T22", 3 }, { "Yealink T26", 3 }, { "Yealink T28", 6 },
                { "Yealink T19P E2", 2 }, { "Yealink T19 E2", 2 },
                { "Yealink T21P E2", 2 }, { "Yealink T21 E2", 2 },
                { "Yealink T23G", 2 }, { "Yealink T23P", 2 },
                { "Yealink T27G", 2 }, { "Yealink T27P", 2 },
                { "Yealink T29G", 2 }, { "Yealink T40G", 2 },
                { "Yealink T40P", 2 }, { "Yealink T41", 2 },
                { "Yealink T41S", 2 }, { "Yealink T42", 2 },
                { "Yealink T42S", 2 }, { "Yealink T46", 2 },
                { "Yealink T46S", 2 }, { "Yealink T48", 2 },
                { "Yealink T48S", 2 },
                { "Yealink T32", 3 }, { "Yealink T38", 6 },

            };
            try
            {
                var updated = new List<Extension>();
                using var exts = _phoneSystem
                    .GetExtensions()
                    .GetDisposer(x => !x.IsHotdesking());
                foreach (var ext in exts)
                {
                    var blfs = ext.GetPropertyValue("SHARED_BLFS");
                    // An empty property starts from a fresh PhoneDevice document with an empty
                    // BLFS element; a document with no Version attribute counts as version 0.
                    var doc = string.IsNullOrEmpty(blfs)
                        ? new XDocument(new XElement("PhoneDevice", new XElement("BLFS")))
                        : SafeXDocument.Parse(blfs);
                    var version = doc.Root?.Attribute("Version")?.Value ?? "0";
                    if (version == "0")
                    {
                        // Starts at -1, takes the first device's count, and becomes 2 as soon as a
                        // later device disagrees, ending the scan. Example: devices with 3 and 3
                        // lines give 3, and 3 and 6 give 2. With no devices, the value stays -1.
                        var maxSharedLines = -1;
                        foreach (var d in ext.PhoneDevices)
                        {
                            if (!linesByOldModel.TryGetValue(d.ProvisioningFilename2, out var lines))
                                lines = 0;

                            if (maxSharedLines == -1)
                            {
                                maxSharedLines = lines;
                                continue;
                            }

                            if (maxSharedLines != lines)
                            {
                                maxSharedLines = 2;
                                break;
                            }
                        }

                        // A count of 0 or -1 adds no keys, but the document is still marked
                        // version 1 and saved.
                        if (maxSharedLines > 0)
                        {
                            var blfsXml = doc.Root?.Element("BLFS");
                            var blfElements = blfsXml?.Elements().ToList();
                            if (blfElements != null && blfElements.Any())
                            {
                                logger.LogInformation(
                                    "BLFs shifting ({Count} lines) is required for {Number}", maxSharedLines, ext.Number);
                                foreach (var element in blfElements)
                                {
                                    // Example with 2 lines: BLF 1 becomes 3, and BLF 4 becomes 6.
                                    // A missing BLFNo counts as 0 and becomes 2. A non-numeric
                                    // BLFNo makes int.Parse throw, which the method's handler
                                    // logs.
                                    var lineNumber = int.Parse(element.Attribute("BLFNo")?.Value ?? "0") + maxSharedLines;
                                    element.SetAttributeValue("BLFNo", lineNumber.ToString());
                                }
                            }

                            var extStrId = ext.ID.ToString();
                            // Counting down while inserting each key first leaves the keys in
                            // order at the front: for 2 lines, key 2 goes in, then key 1 goes in
                            // before it.
                            for (var i = maxSharedLines - 1; i >= 0; i--)
                            {
                                var newBlfElement = new XElement("BLF");
                                newBlfElement.Add(new XAttribute("BLFNo", (i + 1).ToString()));
                                newBlfElement.Add(new XAttribute("BLFType", "Line"));
                                newBlfElement.Add(new XAttribute("BLFTypeID", "6"));
                                newBlfElement.Add(new XAttribute("ID", extStrId));
                                newBlfElement.Value = ext.Number;

                                // When the root has no BLFS element, no keys are added.
                                blfsXml?.AddFirst(newBlfElement);
                            }
                        }

                        // Version 1 marks the document as converted, so later runs skip it.
                        doc.Root?.SetAttributeValue("Version", "1");

                        ext.SetProperty("SHARED_BLFS", doc.ToString(SaveOptions.DisableFormatting));
                        updated.Add(ext);
                    }
                }

                if (updated.Count > 0)
                {
                    CollectionTransactionsHelper.OMSave(updated);
                }
            }
            catch (Exception exc)
            {
                logger.LogException(exc);
            }
        }

        /// <summary>
        /// For systems that started before 15.5.6602.3, gives each extension without a
        /// DESKPHONE_PASSWORD a generated one and saves them in one batch.
        /// </summary>
        private void AdjustDeskPhonePasswords()
        {
            if (_adjustFrom >= new Version("15.5.6602.3")) return;

            var updated = new List<Extension>();
            using var exts = _phoneSystem.GetExtensions().GetDisposer();
            foreach (var ext in exts)
            {
                if (string.IsNullOrEmpty(ext.GetPropertyValue("DESKPHONE_PASSWORD")))
                {
                    ext.SetProperty("DESKPHONE_PASSWORD", PasswordGenerator.Deskphone());
                    updated.Add(ext);
                }
            }

            if (updated.Count > 0)
            {
                CollectionTransactionsHelper.OMSave(updated);
            }
        }

        /// <summary>
        /// For systems that started before 15.5.11908.5, rebuilds each external line's DIDNumbers
        /// from three sources: its current list, the Data of each NumberDialled routing rule, and
        /// its ExternalNumber, which goes first without repeats. Example: DIDs "200,201", a rule
        /// for 202 and external number 200 give "200,201,202", with the order after the first entry
        /// set by the HashSet. A failing line is logged and skipped.
        /// </summary>
        private void AdjustDidNumbers()
        {
            /* v.15.5.4597.2 */
            if (_adjustFrom >= new Version("15.5.11908.5")) return;


            var updated = new List<ExternalLine>();

            using var exts = _phoneSystem.GetExternalLines().GetDisposer();
            foreach (var ext in exts)
            {
                try
                {
                    /*
                     *Add all workflow assigned DID numbers into ExternalLine.DIDNumbers property
                     *1)get current DIDNumbers property
                     *2)add all incoming rules with Rules.Data property to Hash
                     *3)add ExtenalLine.ExternalNumber to Hash
                     * */

                    var dids = ext.DIDNumbers ?? "";
                    var didHash = new HashSet<string>(dids.Split(',', StringSplitOptions.RemoveEmptyEntries));

                    //make hs
                    var didHashAdd = ext.RoutingRules
                        .Where(x => x.Conditions.Condition.Type == RuleConditionType.NumberDialled &&
                                    !string.IsNullOrEmpty(x.Data)).Select(x => x.Data);

                    didHash.UnionWith(didHashAdd);
                    // let's add ExternalNumber
                    var mainDn = ext.ExternalNumber ?? "";
                    didHash.Remove(mainDn);
                    // Trim(',') drops the leading comma when there is no external number, and the
                    // trailing one when the set is empty.
                    var newVal = (mainDn + "," + (string.Join(",", didHash))).Trim(',');
                    // Only lines whose string actually changed are saved.
                    if (dids != newVal)
                    {
                        ext.DIDNumbers = newVal;
                        updated.Add(ext);
                    }
                }
                catch (Exception exc)
                {
                    logger.LogException(exc);
                }
            }

            if (updated.Count > 0)
            {
                CollectionTransactionsHelper.OMSave(updated);
            }
        }

        /// <summary>
        /// For systems that started before 15.5.11908.5, reads the cached port ranges from the
        /// media server ini in the configuration folder and copies them into the four port
        /// parameters. Each cached entry is comma-separated, and its second field is used. Example:
        /// FLP=a,9000 sets FIRSTLOCALPORT to 9000.
        /// </summary>
        private void AdjustMediaServerIni()
        {
            /* v.15.5.4585.3 */
            if (_adjustFrom >= new Version("15.5.11908.5")) return;

            IniData? ini = IpUpdater.IniExtensions.ReadIniData(Path.Combine(_configFolder, "3cxmediaserver.ini"), logger);
            // A missing or unreadable ini, or one without an MSSettingsCache section, leaves every
            // parameter unchanged.
            if (ini == null) return;
            var parameters = ini["MSSettingsCache"];
            if (parameters == null) return;
            // Entries with fewer than two fields are skipped.
            var p = parameters["FLP"]?.Split(',');
            if (p != null && p.Length >= 2)
            {
                _phoneSystem.SetParameter("FIRSTLOCALPORT", p[1]);
            }

            p = parameters["LLP"]?.Split(',');
            if (p != null && p.Length >= 2)
            {
                _phoneSystem.SetParameter("LASTLOCALPORT", p[1]);
            }

            p = parameters["FEP"]?.Split(',');
            if (p != null && p.Length >= 2)
            {
                _phoneSystem.SetParameter("FIRSTEXTPORT", p[1]);
            }

            p = parameters["LEP"]?.Split(',');
            if (p != null && p.Length >= 2)
            {
                _phoneSystem.SetParameter("LASTEXTPORT", p[1]);
            }
        }

        /// <summary>
        /// For systems that started before 15.5.13500.6, gives each queue without ALERT_ID the
        /// letter q followed by its number, so queue 800 gets q800.
        /// </summary>
        private void AdjustQueueAlertIds()
        {
            if (_adjustFrom >= new Version("15.5.13500.6")) return;

            var updated = new List<Queue>();

            using var queues = _phoneSystem.GetQueues().GetDisposer();

            foreach (var q in queues)
            {
                if (q.GetPropertyValue("ALERT_ID") == null)
                {
                    const string qid = "q";
                    q.SetProperty("ALERT_ID", qid + q.Number);
                    updated.Add(q);
                }
            }

            if (updated.Count > 0)
            {
                CollectionTransactionsHelper.OMSave(updated);
            }
        }

        private void AdjustQueueStatuses()
        {
            /* from 15.5.13691 */
            if (_adjustFrom >= new Version("16.0.0.445")) return;

            try
            {
                logger.LogInformation("Adjusting queue agents' statuses");
                var updated = new List<Extension>();
                using var exts = _phoneSystem.GetExtensions().GetDisposer();
                foreach (var ext in exts)
                {
                    try
                    {
                        var background = ext.GetPropertyValue("LOGGED_IN_QUEUES");
                        if (string.IsNullOrEmpty(background))
                        {
                            foreach (var qa in ext.QueueMembership)
                            {
                                qa.QueueStatus = QueueStatusType.Available;
                            }
                        }
                        else
                        {
                            // Queue numbers must match list entries exactly, because the entries
                            // are not trimmed.
                            var hash = background.Split(',');
                            foreach (var qa in ext.QueueMembership)
                            {
                                qa.QueueStatus = hash.Contains(qa.Queue.Number)
                                    ? QueueStatusType.Available
                                    : QueueStatusType.StaticallyLoggedOff;
                            }
                        }

                        ext.DeleteProperty("LOGGED_IN_QUEUES");
                        updated.Add(ext);
                    }
                    catch (Exception ex)
                    {
                        logger.LogException(ex);
                    }
                }

                if (updated.Count > 0)
                {
                    CollectionTransactionsHelper.OMSave(updated);
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        private void AdjustWebMeetings()
        {
            /* under 18.0.0.926 */
            if (_adjustFrom >= new Version("18.0.0.926"))
                return;

            if (_adjustFrom < new Version("16.0.0.939"))
            {
                try
                {
                    logger.LogInformation("Changing all old webmeetings");
                    using var reports = _phoneSystem.InitializeStatistics("S_SCHEDULEDCONF").GetDisposer();
                    var remove = new List<Statistics>();
                    var update = new List<Statistics>();
                    foreach (var s in reports)
                    {
                        if (!NeedConvertWM(s)) continue;
                        Statistics? mod = null;
                        string pin;
                        do
                        {
                            // Draws a PIN from 100000 to 9999999 inclusive and draws again until
                            // the record returned for that PIN has ID 0; each rejected record is
                            // disposed first.
                            pin = RandomNumberGenerator.GetInt32(100000, 10000000).ToString();
                            mod?.Dispose();
                            mod = _phoneSystem.CreateStatistics("S_SCHEDULEDCONF", pin);
                        } while (mod.ID != 0);

                        try
                        {
                            // Copies the old record's whole content, then overrides the pin,
                            // meeting type and interaction fields.
                            mod.Content = s.Content;
                            mod["pin"] = pin;
                            mod["pv_meeting_type"] = "2";
                            mod["interaction"] = "0";
                        }
                        catch
                        {
                            // When copying fails, the new record is disposed and the error
                            // rethrown, so the outer handler stops the conversion.
                            mod.Dispose();
                            throw;
                        }

                        update.Add(mod);
                        remove.Add(s);

                        logger.LogInformation("WebMeeting {Value} has been converted", mod["name"]);
                    }

                    // Old records are deleted in one batch before the replacements are saved in
                    // another.
                    if (remove.Count > 0)
                    {
                        CollectionTransactionsHelper.OMDelete(remove);
                    }

                    if (update.Count > 0)
                    {
                        using var disposer = update.ToArray().GetDisposer();
                        CollectionTransactionsHelper.OMSave(disposer);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogException(ex);
                }
            }

            try
            {
                logger.LogInformation("Set pv_version to 11 for all existed records in S_SCHEDULEDCONF");
                using var reports = _phoneSystem.InitializeStatistics("S_SCHEDULEDCONF").GetDisposer();
                var reports11 = new List<Statistics>();
                foreach (var s in reports)
                {
                    s.Content.TryGetValue("pv_version", out var val);
                    // Example: a record named *500 with target 500 gets version 12, even if it
                    // already had a version.
                    var wm12 = s.GetName() == "*" + s["target"];

                    if (string.IsNullOrEmpty(val) || wm12)
                    {
                        s.clearall();
                        s["pv_version"] = wm12 ? "12" : "11";
                        reports11.Add(s);
                    }
                }

                if (reports11.Count > 0)
                {
                    CollectionTransactionsHelper.OMSave(reports11);
                }

                logger.LogInformation("Done.");
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        /// <summary>
        /// Only records with meeting type "1" qualify, and the record named exactly "quick meeting"
        /// never does.
        /// </summary>
        private static bool NeedConvertWM(Statistics s)
        {
            if (s["pv_meeting_type"] != "1") return false;
            if (s["name"] == "quick meeting") return false;

            return true;
        }

        private void AdjustHDRights()
        {
            var v20404429 = new Version("20.0.4.429");

            if (_adjustFrom >= v20404429)
                return;

            try
            {
                var toUpdate = new HashSet<Extension>();
                using var groups = _phoneSystem
                    .GetExtensions()
                    .GetDisposer(x => x.IsHotdesking());

                foreach (var g in groups)
                {
                    try
                    {
                        if (g.GroupMembership.Length != 0)
                        {
                            g.Groups = Array.Empty<Group>();
                            g.GroupMembership = Array.Empty<GroupMember>();
                            toUpdate.Add(g);
                        }
                        if (g.GetPropertyValue("DONT_SHOW_EXT_IN_PHBK") != "1")
                        {
                            g.SetProperty("DONT_SHOW_EXT_IN_PHBK", "1"); //Let's hide hotdesking group
                            toUpdate.Add(g);
                        }

                    }
                    catch (Exception ex)
                    {
                        logger.LogException(ex);
                    }
                }

                if (toUpdate.Count > 0)
                {
                    CollectionTransactionsHelper.OMSave(toUpdate);
                }

                logger.LogInformation("Adjustment for HotDesking devices has been finished");
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        private void AdjustHostInTrunks()
        {
            var adjustVer = new Version("16.0.3.414");

            if (_adjustFrom >= adjustVer)
                return;

            try
            {
                using var trunks = _phoneSystem.GetExternalLines().GetDisposer();
                foreach (var t in trunks)
                {
                    if (t.Gateway is VoipProvider vp)
                    {
                        try
                        {
                            var adjusted = false;
                            const string PREFIX = "transport-tcp.";
                            var v = vp.Host;
                            // The prefix check is ordinal and so case-sensitive.
                            if (v.StartsWith(PREFIX, StringComparison.Ordinal))
                            {
                                vp.Host = v[PREFIX.Length..];
                                adjusted = true;
                            }

                            v = vp.ProxyHost;
                            if (v.StartsWith(PREFIX, StringComparison.Ordinal))
                            {
                                vp.ProxyHost = v[PREFIX.Length..];
                                adjusted = true;
                            }

                            if (adjusted)
                            {
                                t.SetProperty("TRANSPORT_RESTRICTION", "TCP");
                                t.Save();
                                logger.LogInformation("Provider {Name} has been successfully adjusted", vp.Name);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, "Cannot adjust ExternalLine {Number}", t.Number);
                        }
                    }
                }

                logger.LogInformation("Adjustment of trunks required for v.{Value} has been finished", adjustVer);
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        private void AdjustPortsInVoipProviders()
        {
            // Updated only for for v.16.0.4-345 or later
            var upTo11top = new Version("16.0.4.475");
            if (_adjustFrom >= upTo11top)
                return;

            // must be adjusted for instances installed with 15.5.9589.
            var upTo1tel = new Version("16.0.4.345");
            // Each entry holds the transport restriction to set and whether the provider port is
            // reset to 0.
            var templates = _adjustFrom >= upTo1tel
                ? new Dictionary<string, (string TransportRestriction, bool ResetPort)>
                {
                    {"techsitters.pv.xml", ("UDP", true)},
                    {"ufone.pv.xml", ("UDP", false)}
                }
                : new Dictionary<string, (string TransportRestriction, bool ResetPort)>
                {
                    { "1tel.pv.xml" , ("UDP", false) },
                    { "2aplus.pv.xml" , ("UDP", false) },
                    { "2talk.pv.xml" , ("UDP", false) },
                    { "3.pv.xml" , ("UDP", false) },
                    { "3c1b.pv.xml" , ("UDP", false) },
                    { "3stelefonia.pv.xml" , ("UDP", false) },
                    { "aatroxcommunications.pv.xml" , ("UDP", false) },
                    { "actio.pv.xml" , ("UDP", true) },
                    { "afterdark.pv.xml" , ("UDP", true) },
                    { "alestra.pv.xml" , ("UDP", false) },
                    { "alhambra.pv.xml" , ("TCP", true) },
                    { "alloyvoice.pv.xml" , ("UDP", false) },
                    { "alphalink.pv.xml" , ("UDP", false) },
                    { "asterisk.pv.xml" , ("ANY", false) },
                    { "att.pv.xml" , ("UDP", false) },
                    { "australianphonecompany.pv.xml" , ("TCP", true) },
                    { "avencom.pv.xml" , ("UDP", false) },
                    { "aztelecom.pv.xml" , ("UDP", false) },
                    { "bandwidth.pv.xml" , ("UDP", false) },
                    { "breezeconnect.pv.xml" , ("UDP", true) },
                    { "brightstar.pv.xml" , ("UDP", false) },
                    { "broadvoice.pv.xml" , ("UDP", false) },
                    { "brokerteam.pv.xml" , ("UDP", false) },
                    { "bt.pv.xml" , ("UDP", false) },
                    { "bthsipt.pv.xml" , ("UDP", false) },
                    { "buroserv.pv.xml" , ("UDP", false) },
                    { "c2communications.pv.xml" , ("UDP", false) },
                    { "cal4care.pv.xml" , ("UDP", false) },
                    { "callacloud.pv.xml" , ("UDP", false) },
                    { "Callcentric.pv.xml" , ("UDP", true) },
                    { "calncall.pv.xml" , ("UDP", false) },
                    { "centurylink.pv.xml" , ("UDP", false) },
                    { "chinamobile.pv.xml" , ("UDP", false) },
                    { "clarity.pv.xml" , ("ANY", false) },
                    { "clouditalia.pv.xml" , ("UDP", true) },
                    { "cloudnippon.pv.xml" , ("UDP", false) },
                    { "cobaltit.pv.xml" , ("UDP", false) },
                    { "codepi.pv.xml" , ("UDP", false) },
                    { "colt_siptrunking.pv.xml" , ("UDP", false) },
                    { "commander.pv.xml" , ("UDP", false) },
                    { "commssupply.pv.xml" , ("UDP", false) },
                    { "connectingproject.pv.xml" , ("UDP", false) },
                    { "convergia.pv.xml" , ("UDP", false) },
                    { "cox.pv.xml" , ("UDP", false) },
                    { "cytacy.pv.xml" , ("UDP", false) },
                    { "dataphone.pv.xml" , ("UDP", false) },
                    { "datora.pv.xml" , ("UDP", false) },
                    { "destiny.pv.xml" , ("UDP", true) },
                    { "devoli.pv.xml" , ("UDP", false) },
                    { "didlogic.pv.xml" , ("UDP", false) },
                    { "directcall.pv.xml" , ("UDP", false) },
                    { "duocom.pv.xml" , ("ANY", true) },
                    { "dusnet.pv.xml" , ("ANY", false) },
                    { "easybell.pv.xml" , ("UDP", true) },
                    { "ecotel.pv.xml" , ("ANY", false) },
                    { "elastix.pv.xml" , ("ANY", false) },
                    { "ewetel.pv.xml" , ("UDP", false) },
                    { "fl1telecom.pv.xml" , ("UDP", false) },
                    { "flowroute.pv.xml" , ("ANY", true) },
                    { "fmtelecom.pv.xml" , ("UDP", false) },
                    { "fuse2communications.pv.xml" , ("UDP", false) },
                    { "fusion.pv.xml" , ("UDP", false) },
                    { "fusionconnectip.pv.xml" , ("UDP", false) },
                    { "fusionconnectreg.pv.xml" , ("UDP", false) },
                    { "gamma.pv.xml" , ("UDP", false) },
                    { "go.pv.xml" , ("UDP", false) },
                    { "gradwell.pv.xml" , ("UDP", true) },
                    { "hfo.pv.xml" , ("UDP", false) },
                    { "hoiio.pv.xml" , ("ANY", true) },
                    { "hostprofis.pv.xml" , ("TCP", false) },
                    { "ikb.pv.xml" , ("UDP", false) },
                    { "inexio.pv.xml" , ("UDP", false) },
                    { "intellinet.pv.xml" , ("UDP", false) },
                    { "internetport.pv.xml" , ("UDP", false) },
                    { "intertel.pv.xml" , ("UDP", false) },
                    { "ipdirections.pv.xml" , ("UDP", false) },
                    { "iptelecom.pv.xml" , ("UDP", true) },
                    { "ironton.pv.xml" , ("ANY", true) },
                    { "itcommunications.pv.xml" , ("UDP", true) },
                    { "iway.pv.xml" , ("UDP", false) },
                    { "ixica.pv.xml" , ("UDP", false) },
                    { "jaguarnetworks.pv.xml" , ("UDP", false) },
                    { "k2systems.pv.xml" , ("UDP", false) },
                    { "keensystems.pv.xml" , ("UDP", false) },
                    { "kinetixconnect.pv.xml" , ("UDP", false) },
                    { "kiwivoip.pv.xml" , ("UDP", false) },
                    { "kyivstar.pv.xml" , ("UDP", false) },
                    { "lcrcom.pv.xml" , ("UDP", false) },
                    { "lcrtelecom.pv.xml" , ("UDP", false) },
                    { "lightwire.pv.xml" , ("UDP", false) },
                    { "linkt.pv.xml" , ("UDP", false) },
                    { "mcn.pv.xml" , ("UDP", false) },
                    { "messagenet.pv.xml" , ("UDP", false) },
                    { "mixvoip.pv.xml" , ("UDP", true) },
                    { "mkvoiceconnect.pv.xml" , ("UDP", false) },
                    { "mnet.pv.xml" , ("TCP", true) },
                    { "motto.pv.xml" , ("UDP", true) },
                    { "mtncy.pv.xml" , ("UDP", false) },
                    { "mtt.pv.xml" , ("UDP", false) },
                    { "multiconnectgmbh.pv.xml" , ("UDP", false) },
                    { "mvoice.pv.xml" , ("UDP", false) },
                    { "mynetfone.pv.xml" , ("UDP", false) },
                    { "myrepublic.pv.xml" , ("UDP", true) },
                    { "nasksa.pv.xml" , ("ANY", true) },
                    { "nerim.pv.xml" , ("UDP", false) },
                    { "net2phone.pv.xml" , ("UDP", true) },
                    { "netelip.pv.xml" , ("UDP", false) },
                    { "netplanet.pv.xml" , ("UDP", false) },
                    { "netsip.pv.xml" , ("TCP", false) },
                    { "netstream.pv.xml" , ("UDP", false) },
                    { "nexmo.pv.xml" , ("ANY", true) },
                    { "nexphone.pv.xml" , ("UDP", false) },
                    { "ntes.pv.xml" , ("UDP", false) },
                    { "ntsdirect.pv.xml" , ("UDP", true) },
                    { "nvoip.pv.xml" , ("UDP", false) },
                    { "onecentral.pv.xml" , ("ANY", true) },
                    { "openip.pv.xml" , ("UDP", false) },
                    { "orbtalk.pv.xml" , ("UDP", false) },
                    { "ovh.pv.xml" , ("UDP", false) },
                    { "partnercommunications.pv.xml" , ("UDP", false) },
                    { "peoplefonech.pv.xml" , ("UDP", false) },
                    { "phonectas.pv.xml" , ("UDP", true) },
                    { "plusnet.pv.xml" , ("UDP", true) },
                    { "plusnetconnectr.pv.xml" , ("UDP", true) },
                    { "proximus.pv.xml" , ("UDP", false) },
                    { "qbit.pv.xml" , ("UDP", false) },
                    { "reventix.pv.xml" , ("UDP", false) },
                    { "ringlogix.pv.xml" , ("UDP", false) },
                    { "ringoffice.pv.xml" , ("UDP", false) },
                    { "seamless.pv.xml" , ("UDP", false) },
                    { "serveurcom.pv.xml" , ("UDP", false) },
                    { "sewan.pv.xml" , ("UDP", false) },
                    { "sfr.pv.xml" , ("UDP", false) },
                    { "signet.pv.xml" , ("ANY", false) },
                    { "singtel.pv.xml" , ("UDP", false) },
                    { "sipcall.pv.xml" , ("UDP", false) },
                    { "sipconnectTCP.pv.xml" , ("TCP", true) },
                    { "sipconnectUDP.pv.xml" , ("UDP", true) },
                    { "sipgatetrunk.pv.xml" , ("UDP", true) },
                    { "sipnet.pv.xml" , ("UDP", true) },
                    { "skyetel.pv.xml" , ("TCP", true) },
                    { "skypeforsip.pv.xml" , ("UDP", false) },
                    { "skyswitch.pv.xml" , ("UDP", false) },
                    { "spitfire.pv.xml" , ("UDP", false) },
                    { "swisscombusinessconnect.pv.xml" , ("UDP", false) },
                    { "swisscomenterprise.pv.xml" , ("TCP", false) },
                    { "swisscomsmartbusinessconnect.pv.xml" , ("UDP", false) },
                    { "synelyans.pv.xml" , ("UDP", false) },
                    { "t4com.pv.xml" , ("UDP", false) },
                    { "talktalkbusiness.xml" , ("UDP", false) },
                    { "techsitters.pv.xml" , ("UDP", true) },
                    { "telcoinabox.pv.xml" , ("UDP", false) },
                    { "telecomobject.pv.xml" , ("UDP", false) },
                    { "telecom_italia.pv.xml" , ("UDP", false) },
                    { "telekomcallandsurf.pv.xml" , ("TCP", true) },
                    { "telekomsiptrunk.pv.xml" , ("TCP", false) },
                    { "telenet.pv.xml" , ("UDP", false) },
                    { "telenor.pv.xml" , ("UDP", false) },
                    { "telerys.pv.xml" , ("UDP", false) },
                    { "teletek.pv.xml" , ("UDP", false) },
                    { "televoip.pv.xml" , ("UDP", false) },
                    { "telin.pv.xml" , ("UDP", false) },
                    { "telnyx.pv.xml" , ("UDP", false) },
                    { "telstra-enterprisetrunk.pv.xml" , ("TCP", false) },
                    { "telstra-siptrunk.pv.xml" , ("TCP", false) },
                    { "thinktel.pv.xml" , ("UDP", false) },
                    { "timewarnercable.pv.xml" , ("ANY", false) },
                    { "trenove.pv.xml" , ("UDP", false) },
                    { "twilio.pv.xml" , ("UDP", false) },
                    { "twt.pv.xml" , ("UDP", true) },
                    { "ufone.pv.xml" , ("UDP", false) },
                    { "ukrtelecom.pv.xml" , ("UDP", false) },
                    { "unitel.pv.xml" , ("UDP", false) },
                    { "upcschweiz.pv.xml" , ("UDP", false) },
                    { "upsczech.pv.xml" , ("UDP", false) },
                    { "vanilla.pv.xml" , ("UDP", false) },
                    { "versatel.pv.xml" , ("UDP", false) },
                    { "vitelity.pv.xml" , ("UDP", false) },
                    { "vivo.pv.xml" , ("UDP", false) },
                    { "vocus.pv.xml" , ("ANY", false) },
                    { "vodafoneauthde.xml" , ("UDP", false) },
                    { "vodafoneiceland.pv.xml" , ("UDP", false) },
                    { "voiceflex.pv.xml" , ("UDP", false) },
                    { "voicehost.pv.xml" , ("ANY", true) },
                    { "voicemeupipbased.pv.xml" , ("UDP", false) },
                    { "voicemeupreg.pv.xml" , ("UDP", false) },
                    { "voipgate.pv.xml" , ("ANY", false) },
                    { "voipinnovations.pv.xml" , ("UDP", false) },
                    { "voipms.pv.xml" , ("UDP", false) },
                    { "voiptelitalia.pv.xml" , ("UDP", false) },
                    { "voipvoice.pv.xml" , ("UDP", false) },
                    { "voxtelesys.pv.xml" , ("UDP", false) },
                    { "voztelecom.pv.xml" , ("UDP", false) },
                    { "vtx.pv.xml" , ("UDP", false) },
                    { "weepee.pv.xml" , ("UDP", false) },
                    { "wilhelm.pv.xml" , ("UDP", false) },
                    { "winet.pv.xml" , ("UDP", false) },
                    { "wiretaptelecom.pv.xml" , ("UDP", true) },
                    { "zenbusinesstalksip.xml" , ("UDP", false) },
                    { "ziggo.pv.xml" , ("UDP", false) },
                    { "qscconnectR.pv.xml" , ("UDP", true) },
                    { "qsc.pv.xml" , ("UDP", true) },
                    { "sipus.pv.xml" , ("UDP", true) },
                    { "siptrunk.pv.xml" , ("UDP", true) }
                };

            try
            {
                logger.LogInformation("Starting adjustment of VoipProviders");

                using var exts = _phoneSystem.GetExternalLines().GetDisposer(x => x.Gateway is VoipProvider);
                foreach (var ext in exts)
                {
                    // Template names must match exactly, case included, because the dictionary
                    // uses the default comparer.
                    if (ext.Gateway is not VoipProvider vp || !templates.TryGetValue(vp.TemplateFilename, out var adj))
                        continue;

                    var adjusted = false;

                    if (ext.GetPropertyValue("TRANSPORT_RESTRICTION") != adj.TransportRestriction)
                    {
                        ext.SetProperty("TRANSPORT_RESTRICTION", adj.TransportRestriction);
                        adjusted = true;
                    }

                    // The port is reset only when the table asks for it and it is not already 0.
                    if (adj.ResetPort && vp.Port != 0)
                    {
                        vp.Port = 0;
                        adjusted = true;
                    }

                    if (!adjusted)
                        continue;

                    logger.LogInformation("Adjusting '{Name}' template: {Filename}", vp.Name, vp.TemplateFilename);
                    // Only lines with at least one change are saved.
                    ext.Save();
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            logger.LogInformation("Finished adjustment of VoipProviders");
        }

        private void AdjustDectDevices()
        {
            if (_adjustFrom >= new Version("18.0.6.178"))
                return;

            using var parameters = _phoneSystem.GetParameters().GetDisposer(x => x.Name.StartsWith("MLTACC_", StringComparison.Ordinal));
            foreach (var p in parameters)
            {
                try
                {
                    var doc = SafeXDocument.Parse(p.Value);
                    var model = doc.Root?.Attribute("Model")?.Value;
                    if (model == "SIP-W80B")
                    {
                        doc.Root?.SetAttributeValue("Model", "SIP-W80DM");
                        doc.Root?.SetAttributeValue("ModelName", "Yealink W80DM");
                        p.Value = doc.ToString(SaveOptions.DisableFormatting);
                        p.Save();
                    }
                    else if (model == "SIP-W90B")
                    {
                        doc.Root?.SetAttributeValue("Model", "SIP-W90DM");
                        doc.Root?.SetAttributeValue("ModelName", "Yealink W90DM");
                        p.Value = doc.ToString(SaveOptions.DisableFormatting);
                        p.Save();
                    }

                    // Searches p.Value, which already holds any rename above, so one parameter can
                    // take both changes and be saved twice.
                    if (_adjustFrom < new Version("16.0.5.47") &&
                        (p.Value.Contains("Gigaset N670 IP PRO") || p.Value.Contains("Gigaset N870 IP PRO")))
                    {
                        // If the text already mentions the variable anywhere, this parameter is
                        // skipped, and continue moves straight to the next one.
                        if (p.Value.Contains("%%distring%%"))
                            continue;
                        var variables = doc.Root?.Element("Variables");

                        if (variables == null)
                        {
                            variables = new XElement("Variables");
                            doc.Root?.Add(variables);
                        }

                        variables.Add(new XElement("Variable",
                            new XAttribute("Name", "%%distring%%"),
                            new XAttribute("Value", "Disabled")));

                        p.Value = doc.ToString(SaveOptions.DisableFormatting);
                        p.Save();
                    }
                }
                catch (Exception exc)
                {
                    logger.LogException(exc);
                }
            }
        }

        private void AdjustGateways()
        {
            if (_adjustFrom >= new Version("16.0.6.9"))
                return;

            string[] templates = new[]
            {
                "Trinity-Patton-E1.gw.xml", "Trinity-Patton-FXO.gw.xml",
                "Trinity-Patton-T1.gw.xml", "Trinity-Patton-BRI.gw.xml"
            };

            using var gateways = _phoneSystem.GetGateways().GetDisposer();
            foreach (var g in gateways)
            {
                try
                {
                    if (string.IsNullOrEmpty(g.TemplateFilename)) continue;
                    if (!templates.Contains(g.TemplateFilename)) continue;

                    var choices = g.VariableChoices;
                    // The result of TryAdd decides whether the gateway is saved, so a gateway that
                    // already has the choice is not written.
                    if (choices.TryAdd("%%cloud_connect%%", ""))
                    {
                        g.VariableChoices = choices;
                        g.Save();
                    }
                }
                catch (Exception ex)
                {
                    logger.LogException(ex);
                }
            }
        }

        private void AdjustAllowLanOnly()
        {
            /* v.16.0.5.47 */
            if (_adjustFrom >= new Version("18.0.5.108"))
                return;

            IPhoneSystem ph = _phoneSystem;
            using var toUpdate = ph.GetExtensionGroups()
                .GetDisposer(x => x.GetPropertyValue("ALLOW_LAN_ONLY") != "1");

            if (toUpdate.Length != 0)
            {
                foreach (var g in toUpdate)
                {
                    g.SetProperty("ALLOW_LAN_ONLY", "1");
                }

                CollectionTransactionsHelper.OMSave(toUpdate);
            }

            if (_adjustFrom >= new Version("18.0.1.44")) return;

            using var toUpdate2 = ph.GetRoutePoints()
                .GetDisposer(x => x.GetPropertyValue("ALLOW_LAN_ONLY") != "1");

            if (toUpdate2.Length != 0)
            {
                foreach (var g in toUpdate2)
                {
                    g.SetProperty("ALLOW_LAN_ONLY", "1");
                }

                CollectionTransactionsHelper.OMSave(toUpdate2);
            }

        }

        private void AdjustSharedParkings()
        {
            if (_adjustFrom >= new Version("18.0.2.225")) return;

            using var ext = _phoneSystem.GetParkExtensions().GetDisposer();
            foreach (var x in ext)
            {
                if (x.GetPropertyValue("PARK_AUTOPICKUP") == "1")
                {
                    logger.LogInformation("{Number} has PARK_AUTOPICKUP set to 1", x.Number);
                    if (string.IsNullOrEmpty(x.GetPropertyValue("PARK_TIMEOUT_PICKUP")))
                    {
                        x.SetProperty("PARK_TIMEOUT_PICKUP", "30"); //Added property to park extensions
                        x.Save();
                        logger.LogInformation("{Number}: set PARK_TIMEOUT_PICKUP to 30", x.Number);
                    }
                }
            }
        }

        private void AdjustSmsProviders()
        {
            if (_adjustFrom >= new Version("18.0.8.593")) return;

            using var gws = _phoneSystem.GetVoipProviders().GetDisposer();
            foreach (var g in gws)
            {
                if (g.TemplateFilename == "whatsapp.pv.xml")
                {
                    var ext = g.GetExternalLines().FirstOrDefault();
                    if (ext != null)
                    {
                        ext.AuthID = PasswordGenerator.DefaultAuthId();
                        ext.AuthPassword = PasswordGenerator.DefaultPassword();
                        ext.SetProperty("ALLOW_LAN_ONLY", "1");
                        ext.Save();
                    }
                    // The binding value is a new GUID in N format, 32 hex digits without hyphens,
                    // and the matching strategy switches to source identification.
                    g.SourceIdentification = new[] { MessagingTemplate.GetSipOffBinding(_phoneSystem, g, Guid.NewGuid().ToString("N")) };
                    g.MatchingStrategy = MatchingStrategyType.SourceIdentification;
                    g.Save();
                }
                else if (_adjustFrom < new Version("18.0.4.242") && g.TemplateFilename == "telnyx.pv.xml")
                {
                    var ext = g.GetExternalLines().FirstOrDefault();
                    // Only a line without SMS_TEMPLATE is changed, and an existing
                    // MESSAGING_WEBHOOK is kept.
                    if (ext != null && ext.GetPropertyValue("SMS_TEMPLATE") == null)
                    {
                        ext.SetProperty("SMS_TEMPLATE", @"{""ProviderName"":""telnyx"",""ApiKey"":true,""WebHook"":true}");
                        if (ext.GetPropertyValue("MESSAGING_WEBHOOK") == null)
                        {
                            ext.SetProperty("MESSAGING_WEBHOOK", Guid.NewGuid().ToString("N"));
                        }
                        ext.Save();
                    }
                }
            }
        }

        private void AdjustFavorites()
        {
            if (_adjustFrom >= new Version("18.0.8.463")) return;

            var hasAdjusted = false;
            using var groups = _phoneSystem.GetExtensionGroups().GetDisposer(x => x.Name.StartsWith("___FAVORITES___", StringComparison.Ordinal));
            foreach (var g in groups)
            {
                // The slice skips the 15-character prefix: ___FAVORITES___100 gives 100, so the
                // group number becomes FGRP100.
                var newName = g.Name[15..];
                if (g.Number != "FGRP" + newName)
                {
                    g.Number = "FGRP" + newName;
                    hasAdjusted = true;
                }
            }

            if (hasAdjusted)
            {
                CollectionTransactionsHelper.OMSave(groups);
            }
        }

        private async Task AdjustChatLanguages()
        {
            if (_adjustFrom >= new Version("20.0.1.41"))
                return;
            var updated = false;
            if (_adjustFrom < new Version("18.0.4.935"))
            {
                const string LANG_COUNT = @"select count(*) from chattemplate_language;";
                // count(*) comes back from PostgreSQL as a 64-bit integer, which is what the cast
                // to long expects.
                if ((long)(await _db.ExecuteScalarAsync(LANG_COUNT) ?? 0) == 0)
                {
                    const string INSERT_LANG_LIST = @"insert into chattemplate_language (name,locale_id,icon,order_index) values ('English (UK)','en-gb','uk',0);
insert into chattemplate_language (name,locale_id,icon,order_index) values ('English (US)','en','en',1);
insert into chattemplate_language (name,locale_id,icon,order_index) values ('Deutsch','de','de',2);
insert into chattemplate_language (name,locale_id,icon,order_index) values ('Français','fr','fr',3);
insert into chattemplate_language (name,locale_id,icon,order_index) values ('Español','es','es',4);
insert into chattemplate_language (name,locale_id,icon,order_index) values ('Italiano','it','it',5);
insert into chattemplate_language (name,locale_id,icon,order_index) values ('Português (BR)','pt','pt',6);
insert into chattemplate_language (name,locale_id,icon,order_index) values ('Nederlands','nl','nl',8);
insert into chattemplate_language (name,locale_id,icon,order_index) values ('Русский','ru','ru',9);
insert into chattemplate_language (name,locale_id,icon,order_index) values ('Polski','pl','pl',10);
insert into chattemplate_language (name,locale_id,icon,order_index) values ('简体中文版','zh-cn','cn',11);
insert into chattemplate_language (name,locale_id,icon,order_index) values ('Türkçe','tr','tr',13);
insert into chattemplate_language (name,locale_id,icon,order_index) values ('Český','cs','cz',14);";
                    // Inserting the list skips the swap below; the fresh list has no 'br' entry to
                    // move.
                    await _db.ExecuteScalarAsync(INSERT_LANG_LIST);
                    updated = true;
                }
            }

            if (!updated)
            {
                const string LANG_SWAPPING = @"update chattemplate set fkid_language=(select id from chattemplate_language where locale_id='pt') where fkid_language=(select id from chattemplate_language where locale_id='br');
delete from chattemplate_language where locale_id='nb' or locale_id='ja' or locale_id='br';
update chattemplate_language set name='Português (BR)' where locale_id='pt';";
                await _db.ExecuteScalarAsync(LANG_SWAPPING);
            }
        }

        private void AdjustTranscription()
        {
            if (_adjustFrom >= new Version("20.0.4.161"))
                return;

            var val = _phoneSystem.GetParameterValue("VMAIL_TRANSCRIBE_ENABLE");
            if (_adjustFrom < new Version("20.0.2.332"))
            {
                // Values "1", "2" and "3" select Google, and anything else, a missing value
                // included, selects None.
                if (val is "1" or "2" or "3")
                {
                    _phoneSystem.SetParameter("VMAIL_TRANSCRIBE_ENGINE", "Google");
                }
                else
                {
                    _phoneSystem.SetParameter("VMAIL_TRANSCRIBE_ENGINE", "None");
                }
            }

            using var groups = _phoneSystem.GetExtensionGroups().GetDisposer();
            foreach (var group in groups)
            {
                // Every group gets the same value as it was read, and all groups are saved, even
                // unchanged ones.
                group.SetProperty(ParameterDefinitions.DNTranscriptionMode.Name, val);
            }
            CollectionTransactionsHelper.OMSave(groups);
            _phoneSystem.DeleteParameter("VMAIL_TRANSCRIBE_ENABLE");
        }

        private void AdjustPrimaryGroup()
        {
            if (_adjustFrom >= new Version("20.0.3.771"))
                return;

            logger.LogInformation("AdjustPrimaryGroup");

            using var dns = _phoneSystem.GetDN().GetDisposer(x => !x.IsHotdesking());
            var adjusted = new List<DN>();
            foreach (var dn in dns)
            {
                if (dn.GetPrimaryGroupMember() is not null)
                    continue;

                // Find the first group that is primary candidate
                var primary = dn.GroupMembership.FirstOrDefault(member => member.IsPrimaryCandidate());

                if (primary is not null)
                {
                    logger.LogInformation("DN {Number} new primary candidate found {Group}", dn.Number, primary.Group.Number);
                    dn.ResetPrimaryGroup(primary.Group);
                    adjusted.Add(dn);
                }
                else
                {
                    logger.LogWarning("DN {Number} no primary candidate found", dn.Number);
                }
            }

            if (adjusted.Count > 0)
            {
                CollectionTransactionsHelper.OMSave(adjusted);
            }
        }

        /// <summary>
        /// Runs after every update with no version check of its own; the result of
        /// LocationSettings.Migrate is only logged, and errors are logged without being rethrown.
        /// </summary>
        private void MigrateRemoteStorage()
        {
            try
            {
                var migrate = Filesystem.LocationSettings.Migrate(_phoneSystem);

                logger.LogInformation("MigrateRemoteStorage: {Message}", migrate);
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        private Task AdjustCallHistory()
        {
            if (_adjustFrom >= new Version("20.0.3.231"))
                return Task.CompletedTask;

            return _db.ExecuteScalarAsync("update myphone_callhistory_v14 set has_quality_report = (select count(cl_quality) > 0 from cl_quality where cl_quality.call_id=myphone_callhistory_v14.call_id);");
        }
    }
}
