/*
 * Gathers a week of usage and configuration figures from the database, the phone-system object
 * model, the network interfaces and the disk, and posts them as one JSON object over HTTP.
 * SendErpStats is the only entry point that sends anything. It calls the private collectors in a
 * fixed order and writes each result under its own key. Most collectors catch and log their own
 * errors and fall back to zero or an empty array, so one bad source still lets the rest be sent.
 * Any exception that reaches SendErpStats is logged, and then nothing is posted for that run.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using Npgsql;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;

namespace _torreLin.ERP;

internal class ErpStatistics
{
    /// <summary>
    /// Parsed once and reused by GetWMCount. The cutoff is formatted as text and gets a "+00"
    /// suffix, so the database reads it as UTC, which matches the DateTime.UtcNow value passed in.
    /// </summary>
    private static readonly CompositeFormat _numberOfWms = CompositeFormat.Parse("select count(id) from meetingsession where time_stamp > '{0:yyyy-MM-dd HH\\:mm\\:ss}+00';");
    private ITemplatesFactory templatesFactory;
    private IHttpClientFactory httpClientFactory;
    private IDbOperationAsync db;
    private IPhoneSystem phoneSystem;
    private ILogger<ErpStatistics> logger;
    private ISystemInformation systemInformation;

    public ErpStatistics(ITemplatesFactory templatesFactory, IHttpClientFactory httpClientFactory, IDbOperationAsync db, IPhoneSystem phoneSystem,
                         ILogger<ErpStatistics> logger, ISystemInformation systemInformation)
    {
        this.templatesFactory = templatesFactory;
        this.httpClientFactory = httpClientFactory;
        this.db = db;
        this.phoneSystem = phoneSystem;
        this.logger = logger;
        this.systemInformation = systemInformation;
    }

    /// <summary>
    /// Returns how many calls ended in the last seven days and their average talk time. The
    /// aggregate query always yields one row. When no calls match, avg is NULL rather than a
    /// TimeSpan, so the pattern match falls back to TimeSpan.Zero. On a database error, the error
    /// is logged and whatever values were already set are returned.
    /// </summary>
    internal async Task<(long Count, TimeSpan AverageDuration)> GetNumberOfCalls()
    {
        long cnt = 0;
        TimeSpan ts = default;
        try
        {
            await db.ExecuteReaderAsync("select count(id), avg(talking_dur) from cl_calls where end_time > (now() - interval '7 days')", null, x =>
            {
                cnt = (long)x["count"];
                ts = x["avg"] is TimeSpan cts ? cts : default;
                return Task.CompletedTask;
            });
        }
        catch (Exception ex)
        {
            LoggerNet.Log.Exception(ex);
        }

        return (cnt, ts);
    }

    internal async Task<long> GetNumberOfTranscriptions()
    {
        long week = 0;
        try
        {
            // Adds recording and voicemail transcriptions into one scalar. Voicemail created_time
            // is compared against the cutoff rendered as yyyyMMddHHmmss.00 text, so that half of
            // the filter compares the two values in that text form.
            var transc = await db.ExecuteScalarAsync("select (select count(*) from recordings where transcription is not null and transcription <> '' and end_time > (now() - interval '7 days')) + (select count(*) from s_voicemail where transcription is not null and transcription <> '' and created_time > TO_CHAR((now() - interval '7 days'), 'yyyyMMddHHmmss.00'))", null);
            // The provider may box the sum as long or int. Any other type, including NULL, leaves
            // the count at 0.
            switch (transc)
            {
                case long l:
                    week = l;
                    break;
                case int i:
                    week = i;
                    break;
            }
        }
        catch (Exception ex)
        {
            LoggerNet.Log.Exception(ex);
        }

        return week;
    }

    /// <summary>
    /// Counts chat messages from the last seven days, split by conversation type and participant,
    /// and returns one entry per provider name plus a final "Local" entry. Errors are logged and
    /// give an empty array, so the "ChatMessages" key is still written.
    /// </summary>
    private async Task<ProviderVsCount[]> GetChatUsage()
    {
        try
        {
            var d = DateTime.UtcNow.AddDays(-7);
            Dictionary<string, ProviderVsCount> lst = new Dictionary<string, ProviderVsCount>();
            long localCount = 0;
            // The cutoff is interpolated directly as UTC text without an offset suffix.
            await db.ExecuteReaderAsync($"select count(distinct(id_message)), participant_pbx, type from chat_message\r\ninner join chat_conversation_member on chat_conversation_member.fkid_conversation=chat_message.fkid_chat_conversation\r\nwhere time_sent > '{d:yyyy-MM-dd HH\\:mm\\:ss}' group by type, participant_pbx;", null, x =>
            {
                int tp = (int)x["type"];
                string? pr = x["participant_pbx"] as string;
                if (pr == null)
                {
                    throw new Exception("Not null participant_pbx expected");
                }

                // Type 0 rows are added to the local total and every other type is subtracted from
                // it. For example, rows of 50 (type 0), 8 (type 1) and 5 (type 3) give Local = 37.
                long cnt = (long)x["count"];
                if (tp == 0) // ct_IM
                {
                    localCount += cnt;
                    return Task.CompletedTask;
                }

                localCount -= cnt;
                if (tp == 3)
                {
                    // For type 3 the provider becomes the text after the first dot, so
                    // "x.provider.net" becomes "provider.net". A later row with the same resulting
                    // key replaces the earlier count rather than adding to it.
                    if (pr.Contains('.'))
                    {
                        pr = pr.Substring(pr.IndexOf('.') + 1);
                    }
                }
                else if (tp == 1) // Local Node
                {
                    // All type 1 rows are merged under one fixed bridge name. Earlier counts are
                    // added in, so rows of 3 and 4 end as 7.
                    pr = "BRIVOLIA bridges";
                    if (lst.TryGetValue(pr, out ProviderVsCount ovc))
                    {
                        cnt += ovc.Count;
                    }
                }

                lst[pr] = new ProviderVsCount { Provider = pr, Count = cnt };
                return Task.CompletedTask;
            });
            // Add, not the indexer: this throws if a row already produced the key "Local", and the
            // whole method then returns the empty array.
            lst.Add("Local", new ProviderVsCount { Provider = "Local", Count = localCount });
            return lst.Values.ToArray();
        }
        catch (Exception ex)
        {
            LoggerNet.Log.Exception(ex);
        }

        return Array.Empty<ProviderVsCount>();
    }

    /// <summary>
    /// Counts web-meeting sessions from the last seven days. There is no local try/catch, so a
    /// query error goes up to SendErpStats and stops that send.
    /// </summary>
    private async Task<long> GetWMCount()
    {
        switch (await db.ExecuteScalarAsync(string.Format(null, _numberOfWms, DateTime.UtcNow.AddDays(-7)), null))
        {
            case long l:
                return l;
            case int i:
                return i;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Fills total and free disk space in bytes from the system-information service. The caller
    /// must pass variables for both values. An exception thrown here aborts the whole send.
    /// </summary>
    private void GetHdInfo(ref ulong total, ref ulong free)
    {
        MemoryInfo m = new MemoryInfo();
        if ((systemInformation.Initialized && systemInformation.GetMemoryInfo(ref m) == 0))
        {
            throw new Exception("Can't get memory info");
        }

        total = m.TotalDiskSpace;
        free = m.FreeDiskSpace;
    }

    /// <summary>
    /// Lists trunks as template-name and host pairs. Master and slave bridge gateways get fixed
    /// template names. Any other gateway is listed only if its template filename or its host is
    /// non-empty, because the concatenation is empty only when both are empty or null. The disposer
    /// releases the gateway objects when the block ends.
    /// </summary>
    private TrunkInfo[] GetTrunks()
    {
        using (IArrayDisposer<Gateway> gtws = phoneSystem.GetGateways().GetDisposer())
        {
            List<TrunkInfo> lst = new List<TrunkInfo>();
            foreach (Gateway g in gtws)
            {
                if (g.Type == GatewayType.E_BRIDGE)
                {
                    lst.Add(new TrunkInfo
                    {
                        TemplateName = "brivoliaBridgeMaster",
                        Registrar = g.Host
                    });
                }
                else if (g.Type == GatewayType.E_SLAVE_SPECIFIC_HOST || g.Type == GatewayType.E_SLAVE)
                {
                    lst.Add(new TrunkInfo
                    {
                        TemplateName = "brivoliaBridgeSlave",
                        Registrar = g.Host
                    });
                }
                else if (!string.IsNullOrEmpty(g.TemplateFilename + g.Host))
                {
                    lst.Add(new TrunkInfo
                    {
                        TemplateName = g.TemplateFilename,
                        Registrar = g.Host
                    });
                }
            }

            return lst.ToArray();
        }
    }

    /// <summary>
    /// Builds the statistics object and posts it. In passive mode the method returns before
    /// anything is read. The group disposer wraps almost the whole body because the groups are also
    /// read later, for GroupCount and for the system owners.
    /// </summary>
    internal async Task SendErpStats(CancellationToken ct)
    {
        if (ObjectModelUtilities.IsInPassiveMode())
        {
            logger.LogInformation("Ignoring sending statistics to ERP in passive mode");
            return;
        }

        try
        {
            logger.LogInformation("Sending statistics on ERP");
            ulong total = 0;
            ulong free = 0;
            GetHdInfo(ref total, ref free);
            // A backup counts as enabled when the schedule parameter is non-empty. The last backup
            // time is reported only in that case, and otherwise as an empty string.
            bool schBackup = (phoneSystem.GetParameterValue("BACKUP_SCHEDULE") ?? "") != "";
            string strDateBackup = schBackup ? phoneSystem.GetParameterValue("INST_BACKUP_LAST_DATETIME") ?? "" : "";
            int extC = 0;
            int weak = 0;
            int hdCount = 0;
            using (IArrayDisposer<Group> grps = PhoneSystem.Root.GetAll<Group>().GetDisposer())
            {
                using (IArrayDisposer<Extension> exts = phoneSystem.GetExtensions().GetDisposer())
                {
                    // Hot-desking extensions are counted by difference. For example, 40 extensions
                    // with 35 regular ones give hdCount = 5. Only the regular extensions are
                    // checked for passwords shorter than six characters or equal to their auth ID.
                    var gen = exts.Where(x => !x.IsHotdesking()).ToArray();
                    extC = exts.Length;
                    hdCount = extC - gen.Length;
                    weak = gen.Count(x => x.AuthPassword.Length < 6 || x.AuthID == x.AuthPassword);
                }

                // Only 32-bit ARM is reported as RaspberryPI. Every other non-Windows
                // architecture, Arm64 included, falls through to "Linux".
                string os = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Windows" :
                             RuntimeInformation.ProcessArchitecture == Architecture.Arm ? "RaspberryPI" :
                             "Linux";

                JObject toSend = new JObject();
                toSend["LicenseKey"] = phoneSystem.GetParameterValue("PBX_LICKEY");
                toSend["Version"] = phoneSystem.GetParameterValue("VERSION");
                // Takes the first interface that is up and is not loopback, in enumeration order.
                // The value is null when there is none.
                toSend["MAC"] = NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback).Select(nic => nic.GetPhysicalAddress().ToString()).FirstOrDefault();
                toSend["SIPDOMAIN"] = phoneSystem.GetParameterValue("SIPDOMAIN");
                toSend["SIPDOMAIN2"] = phoneSystem.GetParameterValue("SIPDOMAIN2");
                toSend["NumberOfExtensions"] = extC;
                (long cnt, TimeSpan ts) = await GetNumberOfCalls();
                toSend["NumberOfCalls"] = cnt;
                // Truncated to whole seconds, so an average of 95.7 s is sent as 95.
                toSend["AverageDuration"] = (int)ts.TotalSeconds;
                // Favorite groups are excluded from the count.
                toSend["GroupCount"] = grps.Where(x => !x.IsFavorite()).Count();
                toSend["HdTotal"] = total;
                toSend["HdFree"] = free;
                toSend["WeakExts"] = weak;
                toSend["BackupEnabled"] = schBackup;
                toSend["LastBackup"] = strDateBackup;
                toSend["OS"] = os;
                toSend["ChatMessages"] = JToken.FromObject(await GetChatUsage());
                toSend["WebMeetingsCount"] = await GetWMCount();
                toSend["Trunks"] = JToken.FromObject(GetTrunks());
                toSend["Devices"] = JToken.FromObject(GetDevices());
                toSend["ServerSideCRM"] = GetServerCrm();
                // Only the presence of the configuration is reported, never its content. The same
                // applies to the Google key on the next line.
                toSend["Office365"] = phoneSystem.GetParameterValue("OFFICE365_CONFIG") != null;
                toSend["GoogleIntegration"] = phoneSystem.GetParameterValue("GOOGLE_CONFIG") != null;

                // The disposer filter drops system DNs first. Of the rest, those with TYPE "1" are
                // counted as route points and the others as call scripts. For example, 10 with 3
                // of TYPE "1" give 3 route points and 7 call scripts.
                using (IArrayDisposer<RoutePoint> rp = phoneSystem.GetRoutePoints().GetDisposer(x => !x.SystemDN))
                {
                    int rpCnt = rp.Count(x => ((DN)x).GetPropertyValue("TYPE") == "1");
                    toSend["RoutePointCount"] = rpCnt;
                    toSend["CallScriptCount"] = rp.Length - rpCnt;
                }

                // The hotel module counts as configured only when its JSON file exists under the
                // instance data folder. Otherwise the PMS protocol parameter is reported, or an
                // empty string if it is unset.
                if (!File.Exists(Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "HotelModule", "HotelModule.json")))
                {
                    toSend["Hotel"] = "Disabled";
                }
                else
                {
                    toSend["Hotel"] = phoneSystem.GetParameterValue("HOTEL_MODULE_PMS_PROTOCOL") ?? "";
                }

                toSend["LegacyExchange"] = !string.IsNullOrEmpty(phoneSystem.GetParameterValue("CDM_EX_URL"));
                // Any value other than "0", an unset (null) parameter included, is reported as
                // true.
                toSend["AuditLog"] = phoneSystem.GetParameterValue("AUDITLOG_ENABLE") != "0";
                string? vr = phoneSystem.GetParameterValue("SEC_MIN_TLS_VERSION");
                // An unset minimum TLS version is reported as 1.2.
                toSend["TlsVersion"] = string.IsNullOrEmpty(vr) ? "1.2" : vr;
                toSend["HotdeskCount"] = hdCount;

                toSend["SmtpType"] = phoneSystem.GetParameterValue("MAIL_SERVER_TYPE");
                toSend["MultiCompanyMode"] = phoneSystem.GetParameterValue("MULTICOMPANYMODE") ?? "0";
                string? sc = phoneSystem.GetParameterValue("UPDATE_SCHEDULE_OPTIONS");
                if (string.IsNullOrEmpty(sc))
                {
                    toSend["AutoUpdate"] = null;
                }
                else
                {
                    // The UpdatesPbx element of the schedule XML is turned into JSON. Json.NET
                    // prefixes XML attributes with "@", and removing every "@" makes them plain
                    // property names. This also removes "@" from values.
                    string conv = JsonConvert.SerializeXNode(SafeXDocument.Parse(sc).Root.SelectSingleNode("UpdatesPbx")).Replace("@", "");
                    JToken? autoUpdate = JObject.Parse(conv);
                    toSend["AutoUpdate"] = autoUpdate;
                }

                toSend["TeamsEnabled"] = phoneSystem.GetParameterValue("TEAMS_ENABLED") == "1";
                // Collects extensions that hold the system_owners role in any group. The set makes
                // members that appear in several groups collapse by the DN type's equality.
                // SystemOwners is written only when the set is non-empty.
                var syso = grps.SelectMany(x => x.GroupMembers.Where(r => r.CumulativeRights.rolename == "system_owners")).Select(x => x.DN).Where(x => x is Extension).ToHashSet();
                toSend["SystemOwnerSpecified"] = syso.Count != 0;
                if (syso.Count != 0)
                {
                    List<SystemOwners> lso = syso.Select(x => new SystemOwners(x.Number, ((Extension)x).EmailAddress)).ToList();
                    toSend["SystemOwners"] = JToken.FromObject(lso);
                }

                toSend["TranscriptionEngine"] = phoneSystem.GetParameterValue("VMAIL_TRANSCRIBE_ENGINE") ?? "None";
                toSend["TranscriptionCount"] = await GetNumberOfTranscriptions();

                bool log = phoneSystem.GetParameterValue("LOG_ERP_STATISTICS_ENABLED") == "1";
                if (log)
                {
                    // The payload is deep-cloned before masking, so the license key is hidden only
                    // in the debug log and is sent unchanged.
                    JObject logged = (JObject)toSend.DeepClone();
                    logged["LicenseKey"] = "***";
                    LoggerNet.Log.Debug($"Sending to ERP: {logged}");
                }

                using HttpClient? hc = httpClientFactory.CreateClient();
                {
                    using HttpResponseMessage? r = await hc.PostAsync("https://stats.example/apiv2/statistics", new StringContent(toSend.ToString(), Encoding.UTF8, "application/json"), ct);
                    // The response is read only when logging is enabled. The status code is never
                    // checked, so a rejected post ends without an error.
                    if (log)
                    {
                        LoggerNet.Log.Debug("Response from ERP: {0}", r);
                        string body = await r.Content.ReadAsStringAsync(ct);
                        LoggerNet.Log.Debug("Response Body: {0}", body);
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
    /// Returns the TemplateName attribute of the root element in the default CRM integration XML,
    /// or an empty string when that parameter is unset or empty.
    /// </summary>
    private string GetServerCrm()
    {
        string ss = phoneSystem.GetParameterValue("CRMINT_DEFAULT");
        if (string.IsNullOrEmpty(ss))
            return string.Empty;
        return SafeXDocument.Parse(ss).Root.GetAttribute("TemplateName");
    }

    /// <summary>
    /// Flattens the per-device-name counts into the array sent as "Devices".
    /// </summary>
    private NameVsCount[] GetDevices() => GetRegistrarStats().Values.ToArray();

    internal record SystemOwners(string ext, string email);

    /// <summary>
    /// Counts registered devices by a normalized name. A fixed web-client entry comes first,
    /// counted from S_PUSH statistics with delivery type "V". Then every registrar contact of every
    /// extension adds one to its name's counter. Keys use the dictionary's default case-sensitive
    /// comparison.
    /// </summary>
    private Dictionary<string, NameVsCount> GetRegistrarStats()
    {
        // Declared outside the loops and passed by ref to the FXS search, so one value is shared
        // by every record that reaches that search.
        string? dns = null;
        Dictionary<string, NameVsCount> dc = new Dictionary<string, NameVsCount>();
        using (IArrayDisposer<Statistics> stats = phoneSystem.InitializeStatistics("S_PUSH").GetDisposer(x => x["delivery_type"] == "V"))
        {
            dc.Add("BRIVOLIA WebClient", new NameVsCount { Name = "BRIVOLIA WebClient", Count = stats.Length });
            using (IArrayDisposer<Extension> exts = phoneSystem.GetExtensions().GetDisposer())
            {
                foreach (Extension ext in exts)
                {
                    RegistrarRecord[] recs = ext.GetRegistrarContactsEx();
                    for (int i = 0; i < recs.Length; i++)
                    {
                        RegistrarRecord r = recs[i];
                        try
                        {
                            string val = r.UserAgent;
                            // The vendor's own clients are folded into one name per platform. The
                            // iPhone and iOS agents share one name. Windows clients keep only the
                            // text before the first dot, so "...for Windows 18.0.3" becomes
                            // "...for Windows 18".
                            if (val.StartsWith("BRIVOLIA", StringComparison.Ordinal))
                            {
                                if (val.StartsWith("BRIVOLIAPhone for MAC", StringComparison.Ordinal))
                                {
                                    val = "BRIVOLIAPhone for MAC";
                                }
                                else if (val.StartsWith("BRIVOLIAPhone for iPhone", StringComparison.Ordinal))
                                {
                                    val = "BRIVOLIAPhone for iOS";
                                }
                                else if (val.StartsWith("BRIVOLIAPhone for iOS", StringComparison.Ordinal))
                                {
                                    val = "BRIVOLIAPhone for iOS";
                                }
                                else if (val.StartsWith("BRIVOLIAPhone for Android", StringComparison.Ordinal))
                                {
                                    val = "BRIVOLIAPhone for Android";
                                }
                                else if (val.StartsWith("BRIVOLIAPhone for Windows", StringComparison.Ordinal))
                                {
                                    int ii = val.IndexOf('.');
                                    if (ii != -1)
                                    {
                                        val = val.Substring(0, ii);
                                    }
                                    else
                                    {
                                        val = "BRIVOLIAPhone for Windows";
                                    }
                                }
                            }
                            else
                            {
                                // Third-party agents are resolved in order: a template for this
                                // extension, then a template for the extension it is hot-desk
                                // logged into, then an FXS template. Last comes the shortest
                                // phone-template name that is a case-insensitive prefix of the
                                // agent. If none matches, the raw user agent string is the key.
                                templatesFactory.GetTemplateFor(r, ext, out PhoneDevice? dev);
                                if (dev == null)
                                {
                                    string? logTo = ext.GetPropertyValue("HD_LOGGEDIN_TO");
                                    if (!string.IsNullOrEmpty(logTo))
                                    {
                                        if (phoneSystem.GetDNByNumber(logTo) is Extension tr)
                                        {
                                            templatesFactory.GetTemplateFor(r, tr, out dev);
                                        }
                                    }
                                }

                                if (dev == null)
                                {
                                    FxsTemplate? fxs = templatesFactory.SearchFxsByUserAgent(r.UserAgent, out dns);
                                    if (dns != null && fxs != null)
                                    {
                                        val = fxs.GetBrandName() + " " + dns;
                                    }
                                    else
                                    {
                                        PhoneTemplate[] phones = templatesFactory.Phones.Where(x => r.UserAgent.StartsWith(x.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
                                        if (phones.Length > 0)
                                        {
                                            val = phones.OrderBy(x => x.Name.Length).First().Name;
                                        }
                                    }
                                }
                                else
                                {
                                    val = dev.ProvisioningFilename2;
                                }
                            }

                            if (!dc.TryGetValue(val, out NameVsCount? counter))
                            {
                                counter = new NameVsCount { Name = val, Count = 0 };
                                dc[val] = counter;
                            }

                            // NameVsCount is a reference type here, so incrementing counter updates
                            // the entry stored in the dictionary.
                            counter.Count++;
                        }
                        catch (Exception ex)
                        {
                            // A failure on one contact is logged and skipped, so the other
                            // contacts are still counted.
                            LoggerNet.Log.Exception(ex);
                        }
                    }
                }
            }

            return dc;
        }
    }
}
