/*
 * Defines the MCU manager on top of the generic remote service manager, along with a small reply
 * type that pairs a found Mcu with an error text.
 */
using McuRouter;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using WmClasses;

namespace McuRouter
{
    public class McuLookupReply
    {
        public Mcu Mcu { get; private set; }
        public string Error { get; private set; }

        public McuLookupReply(Mcu mcu, string error)
        {
            Mcu = mcu;
            Error = error;
        }
    }

    public class McuManager : RemoteServiceManager<Mcu>
    {
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static with a single slot, so all managers share one lock.
        /// </summary>
        public static SemaphoreSlim McuLock { get; private set; } = new SemaphoreSlim(1, 1);

        public McuManager(string querySelectAll, string url, Func<Mcu, string> getUrl) : base(querySelectAll, url, getUrl)
        {
        }

        /// <summary>
        /// Returns null when the host has no entry, or when its entry is not Available because Ts
        /// is too old or it is not connected.
        /// </summary>
        public static async Task<Mcu> GetMcuFromFqdn(string fqdn)
        {
            Mcu mcu = null;
            McuData M = await SM.Mcus.Get(fqdn);
            if (M != null && M.Available)
            {
                mcu = M.Mcu;
            }

            return mcu;

        }
    }
}
