/*
 * Keeps MCU server records in a file-backed list keyed by host and answers which servers are
 * online, active and compatible with a client version. Keep-alives refresh each record's Ts.
 * PurgeInactive and PurgeEmpty, called from the scheduler, remove cloud servers whose Ts has aged
 * out along with their SM.McuTable entry. Setters share one pattern: look up by host, change
 * fields, save the whole list, and ignore unknown hosts.
 */
using System.Text.Json.Nodes;
using Newtonsoft.Json.Linq;

namespace McuRouter
{
    public class SharedMemoryMcu : StoredLockedList<McuData>
    {
        /// <summary>
        /// Thresholds used by SelectVersion, where a version equal to its threshold counts as old.
        /// </summary>
        private static readonly Version PluginMinVersion = new Version("9.0.5");
        private static readonly Version ServerMinVersion = new Version("10.5.10.26413");

        public SharedMemoryMcu(string fileName) : base(fileName)
        {
        }

        public async Task UpdateStatusAsync(string host, int clockSkew)
        {
            var mcu = await Get(host).ConfigureAwait(false);
            if (mcu != null)
            {
                mcu.ClockSkew = clockSkew;
                SaveToFile();
            }
        }

        /// <summary>
        /// The Ts set here is the last-message time that PurgeInactive and PurgeEmpty measure age
        /// from, and elapsed is stored as Delay.
        /// </summary>
        public async Task KeepAliveUpdateAsync(string host, int elapsed)
        {
            var mcu = await Get(host).ConfigureAwait(false);
            if (mcu != null)
            {
                // Update status
                mcu.Ts = DateTime.UtcNow;
                mcu.Delay = elapsed;
                SaveToFile();
            }
        }

        public async Task<List<McuData>> GetOnline()
        {
            return (await GetAll().ConfigureAwait(false)).Where(md => md.Available).ToList();
        }

        /// <summary>
        /// Logs every record as JSON at debug level and warns on an empty store. It then keeps only
        /// records that are Available and whose Mcu is Active.
        /// </summary>
        public async Task<List<McuData>> GetOnlineAndActive()
        {
            List<McuData> list = await GetAll().ConfigureAwait(false);
            if (list.Count > 0)
            {
                foreach (var item in list)
                {
                    JObject j = await item.ToJsonConvertibleAsync();
                    MyLog.Debug("GetOnlineAndActive: {0}", j.ToString(Newtonsoft.Json.Formatting.None));
                }
            }
            else
            {
                MyLog.Warn("GetOnlineAndActive: empty MCU list");
            }

            return list.Where(md => (md.Available && md.Mcu.Active)).ToList();
        }

        /// <summary>
        /// Builds a host-keyed map of online, active servers whose version, up to the first '/',
        /// SelectVersion accepts for ver. A repeated host keeps the last record. A malformed
        /// version string makes the Version constructor throw.
        /// </summary>
        public async Task<Dictionary<string, IRemoteService>> GetOnlineChatServers(string ver)
        {
            List<McuData> mcus = await GetAll().ConfigureAwait(false);

            var chatserver = new Dictionary<string, IRemoteService>();

            foreach (McuData mcu in mcus)
            {
                if(mcu.Available && mcu.Mcu.Active)
                {
                    MyLog.Debug("Found chatserver: " + mcu.Mcu.Host + " version " + mcu.Mcu.Version);
                    if(SelectVersion(mcu.Mcu.Version.Split('/')[0], ver))
                    {
                        MyLog.Debug("Adding chatserver to list : " + mcu.Mcu.Host + " version " + mcu.Mcu.Version);
                        chatserver[mcu.Mcu.Host] = mcu.Mcu;
                    }
                    else
                    {
                        MyLog.Debug("Skipping chatserver - version not compatible");
                    }
                }
            }

            return chatserver;
        }

        /// <summary>
        /// Accepts a pair only when both are above their thresholds or both are at or below them.
        /// Plugin 9.1 is above 9.0.5 while server 10.5.10.26000 is below 10.5.10.26413, so that
        /// pair is rejected. Plugin 9.0 counts as below 9.0.5 because its missing build part
        /// compares lower.
        /// </summary>
        private bool SelectVersion(string server, string plugin)
        {
            var clientVersion = new Version(plugin);
            var serverVersion = new Version(server);
            MyLog.Debug("Comparing server version=" + server + " plugin version=" + plugin);

            if(clientVersion.CompareTo(PluginMinVersion) > 0 && serverVersion.CompareTo(ServerMinVersion) > 0) 
            {
                MyLog.Debug("Plugin new, server new, adding server to list");
                return true;
            }
            else if (clientVersion.CompareTo(PluginMinVersion) <= 0 && serverVersion.CompareTo(ServerMinVersion) <= 0)
            {
                MyLog.Debug("Plugin old, server old, adding server to list");
                return true;
            }
            return false;
        }

        public async Task SetRestarted(string mcuHost)
        {
            var mcu = await Get(mcuHost).ConfigureAwait(false);

            if (mcu != null)
            {
                mcu.RestartTime = DateTime.UtcNow;
                SaveToFile();
            }
        }

        /// <summary>
        /// StartTime is stamped only on connect, and a disconnect keeps the previous value.
        /// </summary>
        public async Task SetConnected(string mcuHost, bool connected)
        {
            var mcu = await Get(mcuHost).ConfigureAwait(false);

            if (mcu != null)
            {
                if(connected)
                {
                    mcu.StartTime = DateTime.UtcNow;
                }
                mcu.Connected = connected;
                SaveToFile();
            }
        } 

        //Used on cloud MCUs to remove crashed servers without issuing a close indication
        public async Task PurgeInactive()
        {
            // With Config.McuConnectionMaxTimeout 10, a cloud server last heard from 12 minutes
            // ago is purged. Non-cloud servers are never purged here, however old their Ts.
            List<McuData> TempLst = await GetAll().ConfigureAwait(false);

            foreach (McuData item in TempLst)
            {
                MyLog.Debug("Mcu {0} last message={1} timeout={2}", item.Mcu.Host, item.Ts, DateTime.UtcNow.Subtract(item.Ts).TotalMinutes);
            }

            //Cloud MCUs are purged only by close indication or long inactivity
            IEnumerable<McuData> purged = TempLst.Where(md => (DateTime.UtcNow.Subtract(md.Ts).TotalMinutes > Config.McuConnectionMaxTimeout) && md.Mcu.Cloud);

            foreach (McuData mcudata in purged)
            {
                int lrq = await SM.Meetings.CountByMcu(mcudata.Fqdn).ConfigureAwait(false);

                MyLog.Warn("CloudMcu {0} was offline for {1} minutes, force meeting close", mcudata.Fqdn, DateTime.UtcNow.Subtract(mcudata.Ts).TotalMinutes);

                await SM.Meetings.RemoveMcuAsync(mcudata.Fqdn).ConfigureAwait(false); //Close all meetings without sending any signal to the MCU 
                await Remove(mcudata.Fqdn).ConfigureAwait(false); //Delete the MCU
                await SM.McuTable.RemoveCloudAsync(mcudata.Fqdn).ConfigureAwait(false);
            }
        }

        //Remove cloud servers with no running meetings when the web socket service timeout has elapsed
        public async Task PurgeEmpty()
        {
            // Removes cloud servers that have no meetings in SM.Meetings and whose Ts is older
            // than Config.WebSocketServiceTimeout. That limit is read as milliseconds, unlike the
            // minutes in PurgeInactive. With 120000, an empty server last heard from 3 minutes ago
            // is removed.
            List<McuData> TempLst = await GetAll().ConfigureAwait(false);

            IEnumerable<McuData> purged = TempLst.Where(md => (md.Mcu.Cloud));
            
            foreach (var item in purged)
            {
                if ( await SM.Meetings.CountByMcu(item.Fqdn) == 0 )
                {
                    // A record whose Ts still holds the default value is kept. Otherwise its age,
                    // counted from year 1, would always exceed the timeout.
                    if( item.Ts != new DateTime())
                    {
                        if(DateTime.UtcNow.Subtract(item.Ts).TotalMilliseconds > Config.WebSocketServiceTimeout)
                        {
                            MyLog.Info("Removing CloudMcu because no meetings are running: {0}", item.Fqdn);
                            await Remove(item.Fqdn).ConfigureAwait(false);
                            await SM.McuTable.RemoveCloudAsync(item.Fqdn).ConfigureAwait(false);
                        }
                    }
                }               
            }
        }

        /// <summary>
        /// With cloudOnly it removes cloud entries one by one and keeps the rest. SM.McuTable is
        /// not touched here, unlike in the purges.
        /// </summary>
        public async Task Clear(bool cloudOnly)
        {
            if(cloudOnly)
            {
                IEnumerable<McuData>? TempLst = (await GetAll().ConfigureAwait(false)).Where(md => md.Mcu.Cloud);

                foreach (McuData item in TempLst)
                {
                    await Remove(item.Fqdn).ConfigureAwait(false);
                }
            }
            else
            {
                await Clear().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Among online, active non-cloud servers, takes the one whose Version string sorts highest
        /// and returns its part before the first '/'. Returns null when there is none.
        /// </summary>
        internal async Task<string?> GetLatestOnBoardVersionAsync()
        {
            var mcuData = (await GetOnlineAndActive()).Where(x => !x.Mcu.Cloud).OrderByDescending(x => x.Mcu.Version).ToList().FirstOrDefault();

            if(mcuData != null)
            {
                return mcuData.Mcu.Version.Split('/')[0];
            }
            return null;

        }

        /// <summary>
        /// Sends a close-all indication for pbxFqdn to every online, active non-cloud server. A
        /// failure for one server is swallowed so the rest are still tried.
        /// </summary>
        internal async Task SendCloseAsync(string pbxFqdn)
        {
            var mcuDataList = await GetOnlineAndActive();
            foreach (var mcu in mcuDataList)
            {
                try
                {
                    if (mcu.Mcu != null && !mcu.Mcu.Cloud)
                    {
                        var clientSocket = mcu.Mcu!;
                        var closeReq = await RemoteServiceRequest.CreateCloseAllIndicationAsync(pbxFqdn);
                        await clientSocket.TrySendAsync(closeReq);
                    }
                }
                catch { }
               
            }
        }
    }
}
