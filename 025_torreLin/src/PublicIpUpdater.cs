/*
 * Watches two things and keeps the phone system's network settings in step with them: a fixed set
 * of configuration parameters, and the list of addresses on the server's own network interfaces.
 * Parameter changes go through a one-shot timer that waits 500 ms, then to WriteProc. WriteProc
 * compares a snapshot of the parameters with the last one it saw. It then moves extensions,
 * devices and FXS gateways to a new local IP, rewrites the local link URLs and calls
 * ChangePublicIp. A second one-shot timer checks the interface list every 60 s. Both timer
 * callbacks and StopAsync lock on the type object, so they never run at the same time.
 */
using _BRIVOLIA.Mail;
using _torreLin.ObjectModelManager;
using ExtensionUtils;
using GenericUtilsNet;
using IpUpdater;
using LoggerNet;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using SOLLAVEX.Configuration;

namespace _torreLin
{
    internal class PublicIpUpdater : IHostedService
    {
        /// <summary>
        /// These are the parameters that are snapshotted and compared, and the same names filter
        /// ParameterChanged events. WriteProc reads the snapshot with the literal keys
        /// "DEFAULTLOCALIP", "STUN_RESOLVED_PUBLIC_IP" and "STUNDISABLED", so those keys must be in
        /// this list.
        /// </summary>
        private static readonly string[] _paramsToCheck =
        {
            "STUN_RESOLVED_PUBLIC_IP",
            "STUNDISABLED",
            "STUNSRV", "STUNSRV2", "STUNSRV3",
            "STUNSRVPORT", "STUNSRV2PORT", "STUNSRV3PORT",
            "STUNTOUT",
            ParameterDefinitions.DefLocalPbxIp.Name,
            "SIPPORT",
            "TNL_CLIENT_LISTEN_PORT",
            "SYSTEMLOGGINGLEVEL",
            "MSADDRFC2833FORINBANDDTMF",
            "FIRSTLOCALPORT",
            "LASTLOCALPORT",
            "FIRSTEXTPORT",
            "LASTEXTPORT"
        };
        /// <summary>
        /// Holds the values seen on the previous WriteProc run. The whole dictionary is replaced by
        /// the new snapshot after ChangePublicIp returns.
        /// </summary>
        private Dictionary<string, string> _lastParamValues = new Dictionary<string, string>();
        /// <summary>
        /// Runs WriteProc once. Every call to TriggerGenerate restarts its 500 ms delay, so a burst
        /// of parameter edits leads to a single regeneration.
        /// </summary>
        private readonly Timer _tmIniGenerator;
        private readonly IpService _ipService;
        /// <summary>
        /// Stays true until the first time the media server update gets through without an
        /// exception. That first pass initializes phoneSystemIni and subscribes to
        /// ParameterChanged, and later passes notify the media server instead.
        /// </summary>
        private bool _initialize = true;
        /// <summary>
        /// StopAsync clears this flag. The timer callbacks read it under the lock and do no work
        /// once it is false.
        /// </summary>
        private bool _running = true;
        /// <summary>
        /// Sorted, comma-joined local address list from the last check. Null means nothing has been
        /// sampled yet, so the first sample only sets the baseline. The field is static, so all
        /// instances share it.
        /// </summary>
        private static string _lastIpList = null;
        /// <summary>
        /// Milliseconds between local address checks. The timer fires once and is re-armed at the
        /// end of each callback, so checks never overlap.
        /// </summary>
        private const int _trackIpPeriod = 60000;
        private readonly Timer _tmIpTracker;
        private readonly IPhoneSystem _phoneSystem;
        private readonly IMailSenderService _mailSenderService;
        private readonly ILogger<PublicIpUpdater> logger;
        private readonly IObjectModelManager objectModelManager;
        private readonly IHttpClientFactory httpClientFactory;
        private readonly Func<IniFilesUpater> iniFilesUpdaterFactory;
        private readonly IPhoneSystemIni phoneSystemIni;
        private readonly CancellationToken _applicationStopping;
        private readonly string _configFolder;

        /// <summary>
        /// Both timers are created disarmed, with Timeout.Infinite as the due time and the period,
        /// so nothing runs until StartAsync.
        /// </summary>
        public PublicIpUpdater(IPhoneSystem phoneSystem, IMailSenderService mailSenderService, IHostApplicationLifetime applicationLifetime, ILogger<PublicIpUpdater> logger, IObjectModelManager objectModelManager, IHttpClientFactory httpClientFactory, Func<IniFilesUpater> iniFilesUpdaterFactory, IPhoneSystemIni phoneSystemIni)
        {
            _configFolder = PathUtils.GetAppDataBinPath();
            _applicationStopping = applicationLifetime.ApplicationStopping;
            _mailSenderService = mailSenderService;
            this.logger = logger;
            _ipService = new IpService(logger);
            this.objectModelManager = objectModelManager;
            this.httpClientFactory = httpClientFactory;
            this.iniFilesUpdaterFactory = iniFilesUpdaterFactory;
            this.phoneSystemIni = phoneSystemIni;
            _phoneSystem = phoneSystem;
            _tmIniGenerator = new Timer(WriteProc, null, Timeout.Infinite, Timeout.Infinite);
            _tmIpTracker = new Timer(TrackIpChange, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Seeds every watched value with an empty string, so the first WriteProc run sees a change
        /// in each parameter that is not empty and does a full generation at startup. The first
        /// local address check runs 60 s later.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            foreach (var item in _paramsToCheck) _lastParamValues[item] = "";
            TriggerGenerate();
            _tmIpTracker.Change(_trackIpPeriod, Timeout.Infinite);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Unsubscribes before taking the lock, so no new debounce can start. Stopping the timers
        /// inside the lock means a callback that is already running finishes first, and one that is
        /// waiting sees _running false. All exceptions are swallowed so the host can finish
        /// shutting down.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            logger.LogInformation("Stopping");
            try
            {
                _running = false;
                objectModelManager.ParameterChanged -= Instance_ParameterChanged;

                lock (typeof(PublicIpUpdater))
                {
                    _tmIniGenerator.Change(Timeout.Infinite, Timeout.Infinite);
                    _tmIniGenerator.Dispose();

                    _tmIpTracker.Change(Timeout.Infinite, Timeout.Infinite);
                    _tmIpTracker.Dispose();
                }
            }
            catch { }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Sorting the addresses before joining them means a change in their order alone is not
        /// counted as a change.
        /// </summary>
        private void TrackIpChange(object arg)
        {
            try
            {
                lock (typeof(PublicIpUpdater))
                {
                    if (_running)
                    {
                        var result = _ipService.GetIpAddresses();
                        var newList = string.Join(",", result.IpAddresses.OrderBy(x => x.IpAddressStr).Select(x => x.IpAddressStr));
                        if (_lastIpList == null)
                        {
                            _lastIpList = newList;
                        }
                        else if (_lastIpList != newList)
                        {
                            _lastIpList = newList;
                            logger.LogInformation("Local IP list has been changed. Sending to ERP...");
                            // Passes updateMS false, so the media server ini is left alone. With
                            // IpChanged true, this only reports the current resolved public IP to
                            // the registration service and stores it as
                            // DEFAULT_CONFIGURED_PUBLIC_IP.
                            ChangePublicIp(_phoneSystem.GetParameterValue("STUN_RESOLVED_PUBLIC_IP"), true, false);
                            var cur = _phoneSystem.GetParameterValue("DEFAULTLOCALIP");
                            if (!result.IpAddresses.Any(x => x.IpAddressStr == cur))
                            {
                                _phoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Warning, "System Manager",
                                    30047, new string[] { cur, string.IsNullOrEmpty(newList) ? "None" : newList }, false);
                            }
                        }
                    }

                    _tmIpTracker.Change(_trackIpPeriod, Timeout.Infinite);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Restarting the single-shot timer pushes any pending run back to 500 ms from now, which
        /// is what gives the debounce.
        /// </summary>
        private void TriggerGenerate()
        {
            _tmIniGenerator.Change(500, Timeout.Infinite);
        }

        private void WriteProc(object arg)
        {
            try
            {
                lock (typeof(PublicIpUpdater))
                {
                    if (!_running) return;

                    // Once pchanged is set, the loop keeps going so that curParamValues holds
                    // every watched parameter before it becomes the new snapshot.
                    bool pchanged = false;
                    Dictionary<string, string> curParamValues = new Dictionary<string, string>();
                    foreach (var item in _paramsToCheck)
                    {
                        curParamValues[item] = _phoneSystem.GetParameterValue(item);
                        if (!pchanged)
                            pchanged = curParamValues[item] != _lastParamValues[item];
                    }

                    if (pchanged)
                    {
                        var newLocalIp = curParamValues["DEFAULTLOCALIP"];
                        var oldLocalIp = _lastParamValues["DEFAULTLOCALIP"];
                        // Both values must be non-empty. This leaves out the first run after
                        // start, where the old value is the empty seed, so devices are only moved
                        // on a real switch from one address to another.
                        if (newLocalIp != oldLocalIp && (!string.IsNullOrEmpty(oldLocalIp) && !string.IsNullOrEmpty(newLocalIp)))
                        {
                            logger.LogInformation("DEFAULTLOCALIP is changed");
                            // Devices are moved only when the old address is gone from every
                            // interface. If it is still present, devices stay bound to it and only
                            // the link parameters change.
                            if (!_ipService.GetIpAddresses().IpAddresses.Any(x => x.IpAddressStr == oldLocalIp))
                            {
                                logger.LogInformation("Old DEFAULTLOCALIP does not exist in the system. Changing IP for all devices...");
                                using (var exts = _phoneSystem.GetExtensions().GetDisposer())
                                {
                                    // Only extensions that were actually modified get returned.
                                    // The nulls are filtered out, so OMSave receives just those.
                                    // If one extension throws, it is logged and skipped, and the
                                    // rest still save.
                                    CollectionTransactionsHelper.OMSave(exts.Select(x => 
                                    {
                                        try
                                        {
                                            bool extensionChanged = false;
                                            string info = x.GetPropertyValue("MYPHONETEMPLATEINFO");
                                            if (!string.IsNullOrEmpty(info))
                                            {
                                                //has brivolia provisioning
                                                var inf = SafeXDocument.Parse(info);
                                                // The provisioning XML is changed only when its
                                                // LocalInterface element equals the old IP exactly.
                                                // A missing element gives null, which never matches.
                                                var li = inf.Root.Element("LocalInterface")?.Value;
                                                if (li == oldLocalIp)
                                                {
                                                    //IP was set specifiedly in provisioning
                                                    Log.Debug("Changing local IP for brivolia provisioning for extension " + x.Number);
                                                    inf.Root.SetElementValue("LocalInterface", newLocalIp);
                                                    x.SetProperty("MYPHONETEMPLATEINFO", inf.ToString(SaveOptions.DisableFormatting));
                                                    extensionChanged = true;
                                                }
                                            }
                                            bool deviceChanged = false;
                                            foreach (var dev in x.PhoneDevices)
                                            {
                                                if (dev.Interface == oldLocalIp)
                                                {
                                                    Log.Debug("Changing local IP for device {0}", dev.MAC);
                                                    dev.Interface = newLocalIp;
                                                    extensionChanged = true;
                                                    deviceChanged = true;
                                                }
                                            }
                                            if (extensionChanged)
                                            {
                                                if (deviceChanged)
                                                    x.PhoneDevices = x.PhoneDevices;
                                                return x;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.Exception(ex);
                                        }
                                        return null;
                                    }).Where(x => x != null));

                                    // The MLTACC_ parameters hold FXS gateway XML. Their address
                                    // is the LocalInterface attribute on the Provisioning element.
                                    // If a value lacks that element or attribute, it throws and
                                    // the parameter is skipped.
                                    using (var prms = _phoneSystem.GetParameters().GetDisposer(x => x.Name.StartsWith("MLTACC_", StringComparison.Ordinal)))
                                    {
                                        CollectionTransactionsHelper.OMSave(prms.Select(prm => 
                                        {
                                            try
                                            {
                                                var prmFXS = SafeXDocument.Parse(prm.Value);
                                                var prov = prmFXS.Root.Element("Provisioning");
                                                if (prov.Attribute("LocalInterface").Value == oldLocalIp)
                                                {
                                                    Log.Debug("Changing local IP for FXS device " + prm.Name);
                                                    prov.SetAttributeValue("LocalInterface", newLocalIp);
                                                    prm.Value = prmFXS.ToString(SaveOptions.DisableFormatting);
                                                    return prm;
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                Log.Exception(ex);
                                            }
                                            return null;
                                        }).Where(x => x != null));

                                        logger.LogInformation("new IP specified in DEFAULTLOCALIP has been set for all devices");
                                    }
                                }
                            }
                            else
                            {
                                logger.LogInformation("Old DEFAULTLOCALIP is still in the system");
                            }

                            // Runs for every real change of the local IP, whether or not the old
                            // address still exists on the server.
                            UpdateLinkParams(newLocalIp);
                        }

                        var prevConfIp = _phoneSystem.GetParameterValue("DEFAULT_CONFIGURED_PUBLIC_IP");
                        var newIP = curParamValues["STUN_RESOLVED_PUBLIC_IP"];
                        var stdis = curParamValues["STUNDISABLED"];
                        // With STUN disabled and no resolved address, the previously configured
                        // public IP is used instead. It is also written into the snapshot that
                        // becomes _lastParamValues.
                        if (string.IsNullOrEmpty(newIP) && stdis == "1")
                        {
                            newIP = curParamValues["STUN_RESOLVED_PUBLIC_IP"] = prevConfIp;
                        }

                        try
                        {
                            ChangePublicIp(newIP, oldLocalIp == "" || newIP != prevConfIp);
                            _lastParamValues = curParamValues;
                            // The audit event and the email are produced only when there is a
                            // non-empty public IP that differs from the stored one while STUN is
                            // enabled. A static address entered by an administrator is not
                            // announced here.
                            if (!string.IsNullOrEmpty(newIP) && (newIP != prevConfIp) && (stdis != "1"))
                            {
                                _phoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.SecurityAudit, "System Manager",
                                    10026, null, new string[] { prevConfIp, newIP }, false);

                                // This blocks the timer thread, which still holds the lock, until
                                // the mail is sent. A failure arrives as an exception on Wait and
                                // is logged by the catch below.
                                SendEmail(prevConfIp, newIP).Wait();
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Exception(ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        private void UpldateLinkParam(string name, string newIp)
        {
            try
            {
                var val = _phoneSystem.GetParameterValue(name);
                var u = new UriBuilder(val);
                u.Host = newIp;
                var newVal = u.Uri.ToString();
                UpdateParam(name, newVal);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// This handler is attached only after the first successful media server update. It only
        /// restarts the debounce timer, so it does no work on the notifying thread.
        /// </summary>
        private void Instance_ParameterChanged(NotificationEventArgs args, UpdateOperation op)
        {
            var param = (Parameter)args.ConfObject;
            if (_paramsToCheck.Contains(param.Name))
            {
                TriggerGenerate();
            }
        }

        private void UpdateLinkParams(string newLocalIp)
        {
            // The links are rewritten unless SIPDOMAIN2 is a DNS host name. An IP address, an
            // empty value or anything else UriHostNameType doesn't class as Dns leads to the
            // rewrite, so links built on a host name are kept.
            if (Uri.CheckHostName(_phoneSystem.GetParameterValue("SIPDOMAIN2")) != UriHostNameType.Dns)
            {
                logger.LogInformation("setting {Ip} to parameters", newLocalIp);

                UpdateParam("SIPDOMAIN2", newLocalIp);
                UpldateLinkParam("WEB_ROOT_LOCAL", newLocalIp);
                UpldateLinkParam("WEB_ROOT_LOCAL_SEC", newLocalIp);
                UpldateLinkParam("MYPHONE_LINK_LOCAL", newLocalIp);
                UpldateLinkParam("MYPHONE_LINK_LOCAL_SEC", newLocalIp);
                UpldateLinkParam("REPORTER_LINK_LOCAL", newLocalIp);
                UpldateLinkParam("REPORTER_LINK_LOCAL_SEC", newLocalIp);
                UpldateLinkParam("PROVISIONING_LINK_LOCAL", newLocalIp);
                UpldateLinkParam("PROVISIONING_LINK_LOCAL_SEC", newLocalIp);
                UpldateLinkParam("MANAGEMENT_LINK_LOCAL", newLocalIp);
                UpldateLinkParam("MANAGEMENT_LINK_LOCAL_SEC", newLocalIp);
            }
            else
            {
                logger.LogInformation("Skip setting {Ip} to parameters: SIPDOMAIN2 is an IP", newLocalIp);
            }
        }

        private Task SendEmail(string curIP, string newIP)
        {
            var adminEmails = _phoneSystem.GetAdminEmails();
            // If no administrator addresses are configured, no mail is sent and the task completes
            // at once.
            if (string.IsNullOrEmpty(adminEmails)) return Task.CompletedTask;

            var xtpl = SafeXDocument.Parse(_phoneSystem.GetMailTemplate("PUBLICIP_CHANGED"));
            // The callback fills each template placeholder. Only %%SIPDOMAIN%% and %%NEWIP%% get
            // values; any other placeholder becomes an empty string.
            return _mailSenderService.SendMailAsync(xtpl, (string x) =>
            {
                switch (x)
                {
                    case "%%SIPDOMAIN%%": return _phoneSystem.GetParameterValue("SIPDOMAIN");
                    case "%%NEWIP%%": return newIP;
                    default: return "";
                }
            }, adminEmails);
        }

        /// <summary>
        /// Builds a fresh updater from the factory on every call and loads it with the current
        /// parameter values. updateMS decides whether the media server ini and its external address
        /// parameters are rewritten. IpChanged decides whether the registration service is told and
        /// DEFAULT_CONFIGURED_PUBLIC_IP is updated.
        /// </summary>
        private void ChangePublicIp(string newIP, bool IpChanged, bool updateMS = true)
        {
            try
            {
                var stundis = _phoneSystem.GetParameterValue(ParameterDefinitions.StunDisabled.Name);
                logger.LogInformation("Detected change of public IP or STUNDISABLED. IP={Ip}, STUNDISABLED={IsDisabled}", newIP, stundis);
                var iniUpdater = iniFilesUpdaterFactory();
                iniUpdater.ConfigurationPath = _configFolder;
                // STUNDISABLED set to "1" means a static public IP. In that case the media server
                // is given the address explicitly; otherwise it relies on STUN and the external
                // address parameters are cleared.
                iniUpdater.IsStaticIP = stundis == "1";
                iniUpdater.LocalIP = _phoneSystem.GetParameterValue(ParameterDefinitions.DefLocalPbxIp.Name);
                iniUpdater.PublicIP = newIP;
                iniUpdater.Multiinstance = false;
                iniUpdater.LogDirectoryPath = Path.GetFullPath(Path.Combine(PathUtils.GetAppDataPath(), "Data", "Logs"));
                iniUpdater.LogLevel = _phoneSystem.GetParameterValue("SYSTEMLOGGINGLEVEL");
                iniUpdater.Add2833 = _phoneSystem.GetParameterValue("MSADDRFC2833FORINBANDDTMF");
                iniUpdater.FLP = _phoneSystem.GetParameterValue("FIRSTLOCALPORT");
                iniUpdater.LLP = _phoneSystem.GetParameterValue("LASTLOCALPORT");
                iniUpdater.FEP = _phoneSystem.GetParameterValue("FIRSTEXTPORT");
                iniUpdater.LEP = _phoneSystem.GetParameterValue("LASTEXTPORT");

                if (updateMS)
                {
                    logger.LogInformation("Updating 3cxmediaserver.ini");
                    try
                    {
                        // If this throws, the catch below skips both the initialization and the
                        // notification, and _initialize stays true. Control still goes on to the
                        // registration step.
                        iniUpdater.UpdateMediaServerIni(_phoneSystem);

                        logger.LogInformation("Updating custom parameters");
                        if (iniUpdater.IsStaticIP)
                        {
                            UpdateParam("MS_BLINDEXTPORTS", "1");
                            UpdateParam("CMEXTERNALADDRESS", newIP);
                            UpdateParam("MSEXTERNALADDRESS", newIP);
                        }
                        else
                        {
                            UpdateParam("MS_BLINDEXTPORTS", "0");
                            UpdateParam("CMEXTERNALADDRESS", "");
                            UpdateParam("MSEXTERNALADDRESS", "");
                        }

                        if (_initialize)
                        {
                            _initialize = false;
                            phoneSystemIni.Initialize();
                            objectModelManager.ParameterChanged += Instance_ParameterChanged;
                        }
                        else
                        {
                            logger.LogInformation("Notifying MediaServer about changes");
                            _phoneSystem.NotifyMediaServer();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                    }
                }

                // The registration service is called only for a non-empty address. In passive
                // failover mode that call is skipped, but DEFAULT_CONFIGURED_PUBLIC_IP is still
                // updated.
                if (IpChanged && !string.IsNullOrEmpty(newIP))
                {
                    if (ObjectModelUtilities.IsInPassiveMode())
                    {
                        logger.LogInformation("Skip notifying ERP about IP change in failover passive mode");
                    }
                    else
                    {
                        ErpService ipUpdater = new ErpService(logger, httpClientFactory);
                        // The SIP port is used for both UDP and TCP. The HTTP and HTTPS ports come
                        // from the external management URLs; when a URL has no explicit port,
                        // UriBuilder gives the scheme's default. A port value that doesn't parse
                        // throws to the outer catch, so the stored public IP is not updated.
                        ipUpdater.SipTcpPort = ipUpdater.SipUdpPort = ushort.Parse(_phoneSystem.GetParameterValue("SIPPORT"));
                        ipUpdater.HttpPort = (ushort)new UriBuilder(_phoneSystem.GetParameterValue("MANAGEMENT_LINK_EXT")).Port;
                        ipUpdater.HttpsPort = (ushort)new UriBuilder(_phoneSystem.GetParameterValue("MANAGEMENT_LINK_EXT_SEC")).Port;
                        ipUpdater.TunnelTcpPort = ushort.Parse(_phoneSystem.GetParameterValue("TNL_CLIENT_LISTEN_PORT"));
                        UpdateIpOnErp(ipUpdater, newIP).Wait();
                    }

                    logger.LogInformation("Set DEFAULT_CONFIGURED_PUBLIC_IP to new IP: {Value}", newIP);
                    // Stored after the report. WriteProc compares the next resolved address with
                    // this value, so the same address does not count as a change again.
                    UpdateParam("DEFAULT_CONFIGURED_PUBLIC_IP", newIP);
                }
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// The FQDN, its security code and the licence key are read fresh on each call. mustFqdn is
        /// null when the FQDN check on _phoneSystem returns true, and is the configured FQDN
        /// otherwise. A result other than Success is logged, not thrown, and the caller goes on to
        /// store the new IP.
        /// </summary>
        private async Task UpdateIpOnErp(ErpService ipUpdater, string ip)
        {
            var fqdn = _phoneSystem.GetParameterValue("INST_ERPEXTERNALFQDN");
            var securityCode = _phoneSystem.GetParameterValue("INST_ERPFQDNCODE");
            var licKey = _phoneSystem.GetParameterValue("PBX_LICKEY");
            var mustFqdn = _phoneSystem.Is3CXFQDN() ? null : fqdn;

            logger.LogInformation("Updating data on ERP");
            var fqdnCreationResult = await ipUpdater.FqdnCreationRequest(fqdn, securityCode, ip, licKey, null, mustFqdn, false, false, _applicationStopping);
            if (fqdnCreationResult.FqdnCreationResultType == FqdnCreationResultType.Success)
                logger.LogInformation("ERP has been updated successfully");
            else
                Log.Error(fqdnCreationResult.ErrorMessage);
        }

        /// <summary>
        /// The write is skipped when the stored value already matches, so repeated runs leave
        /// unchanged parameters alone.
        /// </summary>
        private void UpdateParam(string name, string val)
        {
            if (_phoneSystem.GetParameterValue(name) != val)
            {
                Log.Debug("Updating parameter {0} to {1}", name, val);
                _phoneSystem.SetParameter(name, val);
            }
        }
    }
}
