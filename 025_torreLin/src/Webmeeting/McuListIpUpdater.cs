/*
 * Keeps the firewall allow list in step with the JSON array of media-server addresses in
 * WEBMEETING_MCU_LIST. Each change to that parameter starts a background sync. The sync deletes
 * entries this class created for addresses no longer listed, then adds entries for listed
 * addresses not yet present. Entries it owns are recognised by AddedBy set to "1"; other entries
 * are never read or changed.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using _torreLin.ObjectModelManager;
using ExtensionUtils;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using SOLLAVEX.Configuration;

namespace _torreLin.Webmeeting
{
    class McuListIpUpdater : IHostedService
    {
        private readonly IPhoneSystem _phoneSystem;
        private readonly IObjectModelManager _objectModelManager;
        private readonly ILogger<McuListIpUpdater> _logger;
        private readonly object _syncLock = new object();
        private string _latestValue;

        public McuListIpUpdater(IPhoneSystem phoneSystem, IObjectModelManager objectModelManager, ILogger<McuListIpUpdater> logger)
        {
            _phoneSystem = phoneSystem;
            _objectModelManager = objectModelManager;
            _logger = logger;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _objectModelManager.ParameterChanged += Instance_ParameterChanged;
            return Task.CompletedTask;
        }

        private void Instance_ParameterChanged(NotificationEventArgs args, UpdateOperation op)
        {
            var prm = (Parameter)args.ConfObject;
            if (prm.Name.Equals("WEBMEETING_MCU_LIST"))
            {
                // Runs off the notification thread and is not awaited; errors are logged inside
                // UpdateMcuIpList.
                Volatile.Write(ref _latestValue, prm.Value);
                Task.Run(() => { lock (_syncLock) { UpdateMcuIpList(Volatile.Read(ref _latestValue)); } });
            }
        }

        private void UpdateMcuIpList(string value)
        {
            try
            {
                // Each array element becomes its string form. A value that is not a JSON array
                // throws and is logged, leaving the allow list unchanged.
                var fromMsg = JArray.Parse(value).Select(x => x.ToString()).ToArray();
                var current = GetCurrentAllowedMcus();

                //remove
                var toRemove = current.Except(fromMsg).ToArray();
                if (toRemove.Length > 0)
                {
                    foreach (var ip in toRemove)
                    {
                        _logger.LogInformation("Old MCU IP {Value} will be deleted from Allowed list", ip);
                        DeleteMcu(ip);
                    }

                    // Re-read after deleting so the add pass compares against what is stored now.
                    current = GetCurrentAllowedMcus();
                }

                //add
                foreach (var ip in fromMsg)
                {
                    if (!current.Contains(ip))
                    {
                        AddMcu(ip, "WebMeeting MCU");
                        _logger.LogInformation("New MCU IP {Value} has been added to Allowed list", ip);
                    }
                }
            }
            catch (Exception e)
            {
                LoggerNet.Log.Exception(e);
            }
        }

        private string[] GetCurrentAllowedMcus()
        {
            using (var disposer = _phoneSystem.GetBlackListEntries().GetDisposer(x => x.AddedBy == "1"))
            {
                return disposer.Select(x => x.IPAddr).ToArray();
            }
        }

        private void DeleteMcu(string ip)
        {
            using (var disposer = _phoneSystem.GetBlackListEntries().GetDisposer(x => x.AddedBy == "1" && x.IPAddr == ip))
            {
                var en = disposer.FirstOrDefault();
                en?.Delete();
            }
        }

        private void AddMcu(string ip, string friendlyname)
        {
            IPAddress ipAddress;
            // Text that is not an IP address is skipped, with no entry and no log line.
            if (IPAddress.TryParse(ip, out ipAddress))
            {
                using (var en = _phoneSystem.CreateBlackListEntry())
                {
                    en.Description = "BRIVOLIA MCU System Generated (Not Editable) - " + friendlyname;
                    en.IPAddr = ip;
                    // An all-ones mask limits the entry to this single address, written in the
                    // matching address family.
                    if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        en.IPMask = "ffff:ffff:ffff:ffff:ffff:ffff:ffff:ffff";
                    }
                    else
                    {
                        en.IPMask = "255.255.255.255";
                    }
                    en.BlockType = (int)BlockType.Whitelisted;
                    // Marks the entry as owned here, so later syncs may delete it.
                    en.AddedBy = "1";
                    en.ExpiresAt = BlackListConsts.WhitelistExpiresAt;
                    en.Save();
                }
            }
        }

        /// <summary>
        /// Only unsubscribes; a sync already running is not waited for.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            _objectModelManager.ParameterChanged -= Instance_ParameterChanged;
            return Task.CompletedTask;
        }
    }
}
