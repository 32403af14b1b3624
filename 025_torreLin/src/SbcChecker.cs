/*
 * Hosted service that starts SBC status tracking, logs status changes and makes a one-time link
 * between SBC-provisioned devices and SBCs. On start it subscribes to status changes. It then
 * gives each SBC-provisioned phone and multi-account device that has no SBC name the first
 * ungrouped SBC whose local IPv4 equals the device's remote host. After both passes it sets
 * SBC_PHONES_REASSIGNED to "1", and later starts skip the assignment once that parameter reads
 * true. Status changes go to the phone-system log as event 4102.
 */
using _BRIVOLIA.SBC;

using ExtensionUtils;

using LoggerNet;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;


using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;

namespace _torreLin
{
    internal class SbcChecker : IHostedService
    {
        private ISbcTraker sbcStatusTraker;
        private IPhoneSystem phoneSystem;
        private readonly IMultiaccountDeviceRepository multiaccountDeviceRepository;
        private ILogger<SbcChecker> logger;
        
        private const string ParamName = "SBC_PHONES_REASSIGNED";

        public SbcChecker(
            ISbcTraker sbcStatusTraker, 
            IPhoneSystem phoneSystem, 
            IMultiaccountDeviceRepository multiaccountDeviceRepository,
            ILogger<SbcChecker> logger)
        {
            this.sbcStatusTraker = sbcStatusTraker;
            this.phoneSystem = phoneSystem;
            this.multiaccountDeviceRepository = multiaccountDeviceRepository;
            this.logger = logger;
        }

        /// <summary>
        /// Exceptions are logged and not rethrown, so host startup continues; if Start throws, the
        /// subscription and the reassignment are both skipped.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                logger.LogDebug("START tracking SBC in SystemService");

                sbcStatusTraker.Start();
                sbcStatusTraker.SbcStateManager.SbcItemStorage.StatusChanged += SbcActivityChanged;
                ReassignExistingPhones();
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            try
            {
                logger.LogDebug("STOP tracking SBC in SystemService");
                // Only stops the tracker; the StatusChanged handler stays attached.
                sbcStatusTraker.Stop();
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return Task.CompletedTask;
        }

        private void ReassignExistingPhones()
        {
            if (phoneSystem.GetParameterByNameBoolean(ParamName))
            {
                logger.LogDebug("Skipping SBC phones reassign...");
                return;
            }
            // Keeps only SBCs with a LocalIP; Match then compares their LocalIPv4 with each
            // device's address.
            var sbcs = sbcStatusTraker.SbcStateManager.GetAll().Where(x => x.LocalIP != null).ToArray();
            logger.LogDebug("Found {Count} SBCs to check", sbcs.Length);
            using (var exts = phoneSystem.GetExtensions().GetDisposer())
            {
                foreach (var ext in exts)
                {
                    // Each extension has its own try, so a failure on one is logged and the scan
                    // moves on to the next extension.
                    try
                    {
                        List<IOMSnapshot> changed = [];
                        foreach (var device in ext.PhoneDevices)
                        {
                            var pd = LocalPhoneDevice.GetPhoneDevice(device);
                            // Only SBC-provisioned phones with no SBC name yet are touched, so an
                            // existing assignment is never overwritten.
                            if (pd.ProvisionType == ProvType.SBC && string.IsNullOrEmpty(pd.SbcName))
                            {
                                var sbc = Match(pd.RemoteSpmHost, sbcs);
                                if (sbc == null)
                                {
                                    logger.LogInformation("SBC phone {Mac} of ext {Number} is skipped: can't find a matching SBC for IP {Host}", device.MAC, ext.Number, pd.RemoteSpmHost);
                                    continue;
                                }

                                logger.LogInformation("SBC phone {Mac} of ext {Number} is now assigned by IP match {Ip} to the SBC '{DisplayName}'", device.MAC, ext.Number, sbc.LocalIPv4, sbc.DisplayName);
                                pd.SbcName = sbc.Name;
                                pd.Save(device);
                                changed.Add(device);
                            }
                        }
                        // Changed devices are attached to the extension and saved with it; an
                        // extension with no changes is not saved.
                        if (changed.Count > 0)
                        {
                            ext.AttachOnSave(changed);
                            ext.Save();
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogException(ex);
                    }
                }

                // This loop has no per-device try, so an exception here reaches the catch in
                // StartAsync. The parameter below is then not set, and both passes run again on
                // the next start.
                foreach (MultiaccountDevice md in multiaccountDeviceRepository.GetAll())
                {
                    MultiaccountDeviceProvisioning mdp = md.Provisioning;
                    if (mdp.Method == ProvType.SBC && string.IsNullOrEmpty(mdp.SbcName))
                    {
                        var sbc = Match(mdp.RemoteFQDN, sbcs);
                        if (sbc == null)
                        {
                            logger.LogInformation("SBC FXS {Address} is skipped: can't find a matching SBC for IP {Ip}", md.MacAddress, mdp.RemoteFQDN);
                            continue;
                        }

                        mdp.SbcName = sbc.Name;
                        multiaccountDeviceRepository.Save(md);
                        logger.LogInformation("SBC FXS {Address} is now assigned by IP match {Ip} to the SBC '{DisplayName}'", md.MacAddress, sbc.LocalIPv4, sbc.DisplayName);
                    }
                }

                // Set only after both passes finish, even when some devices found no match, so
                // unmatched devices are not retried on later starts.
                phoneSystem.SetParameter(ParamName, "1");
            }
        }

        private void SbcActivityChanged(object sender, SbcChangedEventArgs args)
        {
            if(sender is not SBC sbc)
            {
                return;
            }
          
            // Email goes out only when the event asks for it and the SBC is not a router phone;
            // the same flag turns the log entry from Success into Warning.
            var email = args.SendEmail && !sbc.IsRouterPhone;
           
            logger.LogDebug("SBC '{DisplayName}' [group '{Group}'] is {Status} at {Address} StatusChanged={StatusChanged} AddressChanged={AddressChanged} SendEmail={Email}", sbc.DisplayName, sbc.Group?.Name ?? "", sbc.Status, sbc.LocalIPv4, args.StatusChanged, args.AddressChanged, email);
            // Address-only changes get only the debug line. A status change is also reported to
            // the phone-system log, with null IPs passed as empty strings.
            if (args.StatusChanged)
                phoneSystem.ReportLogEvent(
                    email ? PhoneSystem.LogEventEntryType.Warning : PhoneSystem.LogEventEntryType.Success,
                    "SBC / Tunnel",
                    4102,
                    sbc.Group?.Number,
                    new[] { sbc.DisplayName, sbc.PublicIPv4 ?? "", sbc.LocalIPv4 ?? "", sbc.Status }, // {0} {1} {2} {3}
                    email);
        }

        /// <summary>
        /// Returns the first SBC with no group whose LocalIPv4 equals ip, or null when none
        /// matches, so a grouped SBC is never chosen.
        /// </summary>
        private static SBC? Match(string? ip, SBC[] sbcs) => sbcs.FirstOrDefault(x => x.Group == null && x.LocalIPv4 == ip);
    }
}
