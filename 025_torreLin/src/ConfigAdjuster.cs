/*
 * Runs once at host start to bring the stored configuration into the expected shape. StartAsync
 * calls four steps synchronously and in a fixed order: restore the built-in route points,
 * re-activate the licence when an update flagged it, create or repair the web-meeting bridge
 * gateway and its line, and apply parameter defaults. Every step reads and writes through the
 * shared IPhoneSystem, and most catch and log their own failures so one broken item does not stop
 * the rest. Stopping only logs. A separate static routine moves legacy per-group routing
 * properties into the group's time-based routing fields.
 */
using System.Text;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;
using QuareZa;
using Version = QuareZa.Version;

namespace _torreLin;

// This cron job meant to be a place where our DB structure changes with regards to our updates 
internal class ConfigAdjuster : IHostedService
{
    /// <summary>
    /// Maps each legacy group property name to a setter that moves its string value onto the
    /// matching routing field. Prompt names copy the text, turning null into an empty string;
    /// DISABLE_* names invert the flag, so "1" gives Enabled=false and any other value, null
    /// included, gives true; *_OPERATOR names parse a destination and fall back to a NONE
    /// destination when parsing fails.
    /// </summary>
    private static readonly Dictionary<string, Action<Group, string>> groupPropertiesConversion = new()
    {
        { "OPENEDHOURS_PROMPT", (g, theValue) => g.OfficeHoursRoutePrompt = theValue ?? "" },
        { "BREAKTIME_PROMPT", (g, theValue) => g.BreakTimeRoutePrompt = theValue ?? "" },
        { "CLOSEDTIME_PROMPT", (g, theValue) => g.OutOfOfficeHoursRoutePrompt = theValue ?? "" },
        { "HOLIDAY_PROMPT", (g, theValue) => g.HolidaysRoutePrompt = theValue ?? "" },
        { "DISABLE_OPENEDHOURS_PROMPT", (g, theValue) => g.OfficeHoursRoutePromptEnabled = theValue != "1" },
        { "DISABLE_BREAKTIME_PROMPT", (g, theValue) => g.BreakTimeRoutePromptEnabled = theValue != "1" },
        { "DISABLE_CLOSEDHOURS_PROMPT", (g, theValue) => g.OutOfOfficeHoursRoutePromptEnabled = theValue != "1" },
        { "DISABLE_HOLIDAY_PROMPT", (g, theValue) => g.HolidaysRoutePromptEnabled = theValue != "1" },
        {
            "OPENEDHOURS_OPERATOR",
            (g, theValue) =>
            {
                g.OfficeHoursRoute = DestinationStruct.TryParse(theValue, out var s)
                    ? s
                    : new DestinationStruct(DestinationType.NONE, null, "");
            }
        },
        {
            "BREAKTIME_OPERATOR",
            (g, theValue) =>
            {
                g.BreakTimeRoute = DestinationStruct.TryParse(theValue, out var s)
                    ? s
                    : new DestinationStruct(DestinationType.NONE, null, "");
            }
        },
        {
            "CLOSEDTIME_OPERATOR",
            (g, theValue) =>
            {
                g.OutOfOfficeHoursRoute = DestinationStruct.TryParse(theValue, out var s)
                    ? s
                    : new DestinationStruct(DestinationType.NONE, null, "");
            }
        },
        {
            "HOLIDAYTIME_OPERATOR", (g, theValue) =>
            {
                g.HolidaysRoute = DestinationStruct.TryParse(theValue, out var s)
                    ? s
                    : new DestinationStruct(DestinationType.NONE, null, "");
            }
        },
    };

    private readonly ILogger<ConfigAdjuster> _logger;
    private readonly IPhoneSystem _phoneSystem;

    /// <summary>
    /// IMPORTANT: These system's predefined 'built-in' scripts are hard-coded at the public delegate void OnLoadFinished() at UCMRuntimeScript.cs
    /// which explicitly sets them as being associated with their predefined script, no matter the contents of the script.
    /// When changing the COM script messages that are being sent, you have to modify the hard-coded scripts. Also, when changing the script files, you must bump the version number of the corresponding files, so that upgrades from earlier
    /// versions *overwrite* the files.
    /// Whenever the System Extension is re-created, its lastmodtime resets at DB, so the new script will overwrite the old one, and all customizations in it will be lost.
    /// </summary>
    private const string expected_script_for_predefined = "using CallFlow;namespace dummy{public class dummy : ScriptBase<dummy>{public override void Start(){}}}";

    public ConfigAdjuster(ILogger<ConfigAdjuster> logger, IPhoneSystem phoneSystem)
    {
        _logger = logger;
        _phoneSystem = phoneSystem;
    }

    /// <summary>
    /// Does all its work synchronously before returning a completed task, so the host waits for it
    /// before startup goes on. An exception escaping one step is logged by the catch below and
    /// skips every step after it.
    /// </summary>
    public Task StartAsync(CancellationToken startCancel)
    {
        try
        {
            VerifySystemExtensions(_phoneSystem);
            ReactivateLicense();
            CreateWebMeetingBridge();
            AdjustForHosted();
        }
        catch (Exception ex)
        {
            LoggerNet.Log.Exception(ex);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Rewrites each group's legacy routing properties: every property present is logged, converted
    /// through the table above and deleted, and the group is saved only when at least one was
    /// found. A property whose conversion throws is still deleted, with the error added to that
    /// group's log text; the StringBuilder is reused and cleared per group, and one group's failure
    /// does not stop the others.
    /// </summary>
    private static void AdjustGroupRoutingConfiguration(IPhoneSystem phoneSystem)
    {
        var sb = new StringBuilder();
        foreach (var group in phoneSystem.GetAll<Group>())
        {
            try
            {
                bool changes = false;
                sb.Clear();
                foreach (var (propertyName, convert) in groupPropertiesConversion)
                {
                    try
                    {
                        var value = group.GetPropertyValue(propertyName);
                        // Null means the property is absent; an empty string still counts as
                        // present and is converted.
                        if (value != null)
                        {
                            sb.AppendLine($"Delete DNProperty {propertyName}='{value}' from {group} and convert its value to the common configuration of time based routing");
                            changes = true;
                            convert(group, group.GetPropertyValue(propertyName));
                            group.DeleteProperty(propertyName);
                        }
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine($"Failed to convert '{propertyName}' routing property for {group}:");
                        sb.AppendLine($"{ex}");
                        group.DeleteProperty(propertyName);
                    }
                }

                // The summary shows the final values of all four routes, not only the converted
                // ones, before Save persists them.
                if (changes)
                {
                    sb.AppendLine($"OfficeHours: Destination={group.OfficeHoursRoute} Prompt='{group.OfficeHoursRoutePrompt}' PlayPrompt={(group.OfficeHoursRoutePromptEnabled ? "Yes" : "No")}");
                    sb.AppendLine($"OutOfOfficeHours: Destination={group.OutOfOfficeHoursRoute} Prompt='{group.OutOfOfficeHoursRoutePrompt}' PlayPrompt={(group.OutOfOfficeHoursRoutePromptEnabled ? "Yes" : "No")}");
                    sb.AppendLine($"BreakTime: Destination={group.BreakTimeRoute} Prompt='{group.BreakTimeRoutePrompt}' PlayPrompt={(group.BreakTimeRoutePromptEnabled ? "Yes" : "No")}");
                    sb.AppendLine($"Holidays: Destination={group.HolidaysRoute} Prompt='{group.HolidaysRoutePrompt}' PlayPrompt={(group.HolidaysRoutePromptEnabled ? "Yes" : "No")}");
                    LoggerNet.Log.Info(sb.ToString());
                    group.Save();
                }
            }
            catch (Exception ex)
            {
                LoggerNet.Log.Error($"Failed to convert time routing properties for {group}");
                LoggerNet.Log.Exception(ex);
            }
        }
    }

    /// <summary>
    /// For each built-in name: if no DN has that number, a route point is created with the fixed
    /// script; if a route point holds it, its script and, for ROUTER, its AUTOANSWER are reset, and
    /// it is saved only when one of them changed; if another kind of DN holds the number, an
    /// exception is thrown. Each name has its own try, so a failure is logged and the loop goes on
    /// with the next name.
    /// </summary>
    private static void VerifySystemExtensions(IPhoneSystem phoneSystem)
    {
        string[] predefinedRoutePoints = ["ROUTER", "EndCall", "IVRForward", "MakeCall", "PlayFile", "RecordFile", "HotDeskIVR", "DialCode"];
        LoggerNet.Log.Info("Checking the built-in route points: " + String.Join(',', predefinedRoutePoints));
        // The tenant is needed only to create missing route points and is disposed once all names
        // are checked.
        using (var tenant = phoneSystem.GetTenant())
        {
            // Check the built-in RoutePoints
            foreach (var rpName in predefinedRoutePoints)
            {
                try
                {
                    var dn = phoneSystem.GetDNByNumber(rpName);

                    if (dn == null)
                    {
                        dn = tenant.CreateRoutePoint(rpName, expected_script_for_predefined);

                        // Existing clients already have ROUTER as a valid entry point. To maintain backwards compatibility, do not set autoanser at ROUTER by defautl
                        if (rpName == "ROUTER")
                            dn.SetProperty("AUTOANSWER", "0");

                        dn.Save();
                        LoggerNet.Log.Info("Predefined route point " + rpName + " has been created");
                    }
                    else
                    {
                        bool changed = false;
                        var rp = dn as RoutePoint; //check if such predefined rp exist but is not rp.
                        if (rp != null)
                        {
                            //check if we try to start routepoint ROUTER with process correct structure ,but destroyed script
                            if (rp.ScriptCode != expected_script_for_predefined)
                            {
                                LoggerNet.Log.Warn("Predefined route point " + rpName + " already exists with non-default code set." +
                                                   "(created manualy?).\n This route point will be interpreted as built-in and will " +
                                                   "never execute script code. Script is reset to default");
                                rp.ScriptCode = expected_script_for_predefined;
                                changed = true;
                            }

                            // Existing clients already have ROUTER as a valid entry point. To maintain backwards compatibility, do not set autoanser at ROUTER by defautl
                            if (rpName == "ROUTER" && dn.GetPropertyValue("AUTOANSWER") != "0")
                            {
                                // Any value other than "0", an absent property included, is
                                // overwritten.
                                LoggerNet.Log.Info("ROUTER AUTOANSWER property is reset to '0'");
                                dn.SetProperty("AUTOANSWER", "0");
                                changed = true;
                            }

                            if (changed)
                            {
                                LoggerNet.Log.Info("Built-in route point " + rpName + " is reverted to original settings");
                                rp.Save();
                            }
                        }
                        else //if some other type occupied certain DN
                        {
                            //hard safty here. I tend to decline such environment prematurely
                            throw new Exception($"The DN of built-in route point '{rpName}' occupied by other type of DN '{dn}'. Delete '{dn}' and restart PBX");
                        }
                    }

                    // Logged for every name that was created, already correct or repaired; the
                    // throw above skips it.
                    LoggerNet.Log.Info("Built-in route point " + rpName + ".OK");
                }
                catch (Exception ex)
                {
                    LoggerNet.Log.Error(rpName + " adjustment failed");
                    LoggerNet.Log.Exception(ex);
                }
            }
        }
    }

    /// <summary>
    /// Nothing done at start is undone on stop.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Stopping");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs only when ACTIVATE_AFTER_UPDATE is "1". The finally deletes that flag whether the
    /// licence loads, activates, fails or throws, so re-activation is tried once per flag and a
    /// failure stays in the log instead of being retried on the next start.
    /// </summary>
    private void ReactivateLicense()
    {
        if (_phoneSystem.GetParameterValue("ACTIVATE_AFTER_UPDATE") == "1")
        {
            _logger.LogInformation("Reactivation after update is needed");
            try
            {
                using var license = new License(_phoneSystem);
                if (license.LoadLicense())
                {
                    _logger.LogInformation("License loaded successfully");
                    var vdn = _phoneSystem.GetParameterValue("VERSION");
                    var newVersion = new System.Version(string.IsNullOrEmpty(vdn) ? "16.0.0.0" : vdn);
                    license.Request.Version = new Version
                    {
                        Major = (ushort)newVersion.Major,
                        Minor = (ushort)newVersion.Minor,
                        Build = (ushort)newVersion.Build,
                        SP = (ushort)newVersion.Revision
                    };
                    _logger.LogInformation("New version {A}.{B}.{C}.{D} is set",
                        license.Request.Version.Major, license.Request.Version.Minor, license.Request.Version.Build,
                        license.Request.Version.SP);
                    if (license.Activate())
                    {
                        _logger.LogInformation("License reactivated successfully");
                    }
                    else
                    {
                        LoggerNet.Log.Error("Cannot reactivate license, Error: {0}", license.Error);
                    }
                }
                else
                {
                    LoggerNet.Log.Error("Cannot load license: already FREE?, Error: {0}", license.Error);
                }
            }
            catch (Exception ex)
            {
                LoggerNet.Log.Exception(ex);
            }
            finally
            {
                _phoneSystem.DeleteParameter("ACTIVATE_AFTER_UPDATE");
            }
        }
    }

    /// <summary>
    /// WEBMEETING_ZONE is filled from the local country only when the parameter is absent; an empty
    /// value is kept. The gateway named exactly "WebMeeting bridge" is then looked up: if none
    /// exists it is built with fixed settings and one line, otherwise its matching strategy and
    /// parameter bindings are repaired in place.
    /// </summary>
    private void CreateWebMeetingBridge()
    {
        try
        {
            var phoneSystem = _phoneSystem;

            if (phoneSystem.GetParameterValue("WEBMEETING_ZONE") == null)
            {
                var c = ObjectModelUtilities.GetMyCountry();
                if (c != null)
                {
                    phoneSystem.SetParameter("WEBMEETING_ZONE", c.WebMeetingZone);
                }
            }

            // The gateway found is disposed when this block ends, after any repair has been saved.
            using (var oWebMeetingProvider = phoneSystem.GetGateways().ExtractFirstOrDefault(x => x.Name == "WebMeeting bridge"))
            {
                if (oWebMeetingProvider == null)
                {
                    LoggerNet.Log.Info("Creating WebMeeting bridge");
                    using (var tenant = phoneSystem.GetTenant())
                    {
                        var gw = phoneSystem.CreateGateway();
                        gw.Name = "WebMeeting bridge";
                        gw.Host = ""; // no router iface, uses GW instance iface
                        gw.Type = GatewayType.WebMeeting;
                        gw.MatchingStrategy = MatchingStrategyType.Match;
                        gw.DeliverAudio = false;
                        gw.SupportReinvite = true;
                        gw.SupportReplaces = false;
                        gw.SRTPMode = SRTPModeType.DISABLED;
                        gw.Lines = 1;
                        gw.RequireRegistrationFor = RequireRegistrationForType.NOONE;

                        // Bindings are set before the first line is created, so the gateway
                        // already carries them when that line is saved.
                        UpdateWebMeetingBridgeParameterBindings(gw);

                        bool bAllOk = false;
                        bool tryDefault = true;

                        // The first attempt uses the line number as AuthID and the second a
                        // generated AuthID; the loop ends when a line saves or the second attempt fails.
                        do
                        {
                            bAllOk = TryToCreateLine(tenant, gw, tryDefault);
                            if (!bAllOk && !tryDefault) break;
                            tryDefault = false;
                        } while (!bAllOk);
                    }
                }
                else
                {
                    var changes = false;
                    if (oWebMeetingProvider.MatchingStrategy != MatchingStrategyType.Match)
                    {
                        oWebMeetingProvider.MatchingStrategy = MatchingStrategyType.Match;
                        changes = true;
                    }

                    // If any one of the three binding arrays is empty, all three are rebuilt,
                    // replacing whatever the other two held.
                    if (oWebMeetingProvider.SourceIdentification.Length == 0 || oWebMeetingProvider.InboundParams.Length == 0 || oWebMeetingProvider.OutboundParams.Length == 0)
                    {
                        UpdateWebMeetingBridgeParameterBindings(oWebMeetingProvider);
                        changes = true;
                    }

                    if (changes)
                    {
                        oWebMeetingProvider.Save();

                        // First() expects the gateway to have a line; with none it throws, and the
                        // outer catch logs that after the gateway itself has been saved.
                        using (var line = oWebMeetingProvider.GetExternalLines().First())
                        {
                            line.DIDNumbers = line.DIDNumbers; //bogus statement, force update
                            line.Save();
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LoggerNet.Log.Exception(ex);
        }
    }

    /// <summary>
    /// Try to create an ExternalLine, which will be checked against ALL configured lines of ALL gateways, for PortNumber uniqueness.
    /// + AuthID/Lan_URL duplications will be prohibited at DB level. In this case, we return "false" and the line creation fails, so that we will try to create it again.
    /// NOTE: If at engine we try to register an ExternalLine, matched against any specific gateway, without AuthID, then there is no guarantee that it will match to the requested Gateway.
    /// Remember that BRIVOLIA ISAPI engine will try randomly to match every configured line until it will find the first match
    /// </summary>
    private bool TryToCreateLine(Tenant tenant, Gateway gateway, bool tryDefault)
    {
        ExternalLine oLine = null;
        string ext = "";

        try
        {
            var phoneSystem = _phoneSystem;

            // ext is set before the line is created so the failure log below can show which number
            // was tried.
            ext = tenant.GetNextAvailableDN("9", 5);

            oLine = tenant.CreateExternalLine(gateway, ext);

            // tryDefault is true only on the caller's first attempt; if the line number as AuthID
            // collides, the save fails and the caller retries with a generated AuthID.
            if (tryDefault)
            {
                oLine.AuthID = oLine.Number;
            }
            else
            {
                oLine.AuthID = PasswordGenerator.DefaultAuthId();
            }

            oLine.AuthPassword = PasswordGenerator.DefaultPassword();

            oLine.Direction = DirectionType.IN;

            // Override the default value
            oLine.SimultaneousCalls = 50;

            oLine.SetProperty("ALLOW_LAN_ONLY", "1", default(PropertyType), "Blocks an extension from being registered outside the network");
            oLine.SetProperty("WEBRTC_ACTIVE_BRIDGE", "1");

            //Default route
            var rule = oLine.CreateRoutingRule();
            // The single rule matches any time, any call type and any hours, and sends both
            // office-hours and out-of-office calls to a ring-group destination with no number set.
            rule.Conditions.Condition = phoneSystem.GetRuleConditionByType(RuleConditionType.Anytime);
            rule.Conditions.CallType = phoneSystem.GetRuleCallTypeByType(RuleCallTypeType.Any);
            rule.Conditions.Hours = phoneSystem.GetRuleHourTypeByType(RuleHoursType.ANYTIME);
            rule.ForwardDestinations.AlterDestinationDuringOutOfOfficeHours = true;
            rule.ForwardDestinations.OfficeHoursDestination = rule.ForwardDestinations.OutOfOfficeHoursDestination = new DestinationStruct(DestinationType.RingGroup, null, null);

            // Assigning a new array replaces any rules the line was created with, leaving just
            // this default rule.
            oLine.RoutingRules = [rule];

            // Any exception from this save or from the steps above is caught below and turns into
            // a false result.
            oLine.Save();

            return true;
        }
        catch
        {
            // The ?. is needed because creation itself may fail, leaving oLine null while ext is
            // already set.
            LoggerNet.Log.Info("Cannot create ExternalLine " + ext + " with authID " + oLine?.AuthID);
            oLine?.Dispose();

            // The exception itself is not logged; false only tells the caller to try again with a
            // new AuthID.
            return false;
        }
    }

    /// <summary>
    /// Replaces the gateway's three binding arrays from fixed maps of gateway parameter name to
    /// value name. SourceIdentification gets one binding, OutboundParams five, and InboundParams
    /// six, because the prefix map is appended after the inbound map, so FromDisplayName appears
    /// twice, bound first to $CallerDispName and then to $CallerName.
    /// </summary>
    private void UpdateWebMeetingBridgeParameterBindings(Gateway gw)
    {
        Dictionary<string, string> callBindingMap = new Dictionary<string, string>
        {
            { "ContactUser", "$LineID" }
        };
        Dictionary<string, string> inboundBindingMap = new Dictionary<string, string>
        {
            { "FromUserPart", "$CallerNum" },
            { "ContactUser", "$LineID" },
            { "FromDisplayName", "$CallerDispName" },
            { "ToDisplayName", "$CalledName" },
            { "ToUserPart", "$CalledNum" }
        };
        Dictionary<string, string> inboundPrefixBindingMap = new Dictionary<string, string>
        {
            { "FromDisplayName", "$CallerName" }
        };
        Dictionary<string, string> outboundBindingMap = new Dictionary<string, string>
        {
            { "RequestLineURIUser", "$LineID" },
            { "ToDisplayName", "$CalledName" },
            { "ToUserPart", "$CalledNum" },            
            { "FromDisplayName", "$CallerName" },
            { "FromUserPart", "$CallerNum" }
        };

        gw.SourceIdentification = ToBinding(gw, callBindingMap);                
        gw.InboundParams = ToBinding(gw, inboundBindingMap).Concat(ToBinding(gw, inboundPrefixBindingMap)).ToArray();
        gw.OutboundParams = ToBinding(gw, outboundBindingMap);
    }

    /// <summary>
    /// Both the parameter and its value are looked up by name through the phone system for every
    /// entry, so the array has exactly one binding per map entry.
    /// </summary>
    private GatewayParameterBinding[] ToBinding(Gateway gw, Dictionary<string, string> map)
    {
        return map
            .Select(x => gw.CreateGatewayParameterBinding(_phoneSystem.GetGatewayParameterByName(x.Key), _phoneSystem.GetGatewayParameterValueByName(x.Value)))
            .ToArray();
    }

    /// <summary>
    /// Some values need adjustments when an instance is hosted by BRIVOLIA on their cloud services
    /// </summary>
    private void AdjustForHosted()
    {
        var phoneSystem = _phoneSystem;

        // Only hosted instances get the forced values below; each parameter is written only when
        // it differs, so a second run changes nothing.
        if (phoneSystem.IsHosted3CX())
        {
            // The provisioning secret is turned on only in multi-company mode and is never turned
            // off here.
            if ((phoneSystem.GetParameterValue("MULTICOMPANYMODE") == "1") && (phoneSystem.GetParameterValue("USE_PROV_SECRET") != "1"))
            {
                phoneSystem.SetParameter("USE_PROV_SECRET", "1");
            }

            // Backups have very low priority on hosted instances, setting a low number means that we will have an inconsistent list of local backups
            string sBackupRepository = phoneSystem.GetParameterValue("INST_BACKUP_REPOSITORY_FILESYSTEM");
            // The backup count is trimmed only when the filesystem repository parameter is
            // missing, empty or "0".
            if (string.IsNullOrEmpty(sBackupRepository) || sBackupRepository == "0") // Old versions
            {
                // For example a count of 5 becomes 1, a count of 2 or less is kept, and a
                // non-numeric value is left as it is.
                if (int.TryParse(phoneSystem.GetParameterValue("BACKUP_HISTORY_COUNT"), out int iBackups) && iBackups > 2)
                {
                    phoneSystem.SetParameter("BACKUP_HISTORY_COUNT", "1");
                }
            }

            // Here and in the next two checks, any other value, an absent one included, is
            // replaced by the fixed setting.
            if (phoneSystem.GetParameterValue("SYSTEMLOGGINGLEVEL") != "1")
            {
                phoneSystem.SetParameter("SYSTEMLOGGINGLEVEL", "1");
            }

            if (phoneSystem.GetParameterValue("CMLOG_VERBOSITY") != "2")
            {
                phoneSystem.SetParameter("CMLOG_VERBOSITY", "2");
            }

            // Stay in sync with DevOps team and follow their defaults
            if (phoneSystem.GetParameterValue("MAINTENANCE_KEEP_DAYS") != "1")
            {
                phoneSystem.SetParameter("MAINTENANCE_KEEP_DAYS", "1");
            }
        }

        {
            // Max auth failures is 5 since v16U64
            string maxAuthFail = phoneSystem.GetParameterValue("SEC_MAX_FAILED_AUTH");
            // Applies to every instance, hosted or not. A missing, empty, non-numeric or above-5
            // value becomes "5": "10" becomes 5, "abc" becomes 5, "3" is kept.
            if (string.IsNullOrEmpty(maxAuthFail) || !int.TryParse(maxAuthFail, out int imaxAuthFail) || imaxAuthFail > 5)
            {
                phoneSystem.SetParameter("SEC_MAX_FAILED_AUTH", "5");
            }
        }
    }
}
