/*
 * Turns user-agent strings into Browser objects, memoizing them in a MemoryCache keyed by the
 * exact raw string. Parse runs CheckPlatform, CheckBrowsers and CheckVersion in that order,
 * because browser checks may override the platform and CheckVersion reads the Version they set.
 */
using Microsoft.Extensions.Caching.Memory;
using NLog;

namespace WebMeetingBridge
{
    public static class BrowserParser
    {
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();

        private static MemoryCacheOptions? BrowserCacheOptions;
        private static MemoryCache? BrowserCache;
        
        /// <summary>
        /// Disposing drops every cached entry; the next Parse builds a new cache.
        /// </summary>
        public static void ClearCache()
        {
            if (BrowserCache != null)
            {
                BrowserCache.Dispose();
                BrowserCache = null;
            }
        }
        
        public static Browser Parse(string useragent)
        {
            if (BrowserCache == null)
            {
                BrowserCacheOptions = new MemoryCacheOptions();
                // With each entry given size 1 below, this caps the cache at 100 distinct user
                // agents.
                BrowserCacheOptions.SizeLimit = 100;
                BrowserCache = new MemoryCache(BrowserCacheOptions);
            }

            Browser? r = null;
            // Null or empty agents are never looked up or stored, so they are parsed again on
            // every call.
            if (string.IsNullOrEmpty(useragent) == false)
                BrowserCache.TryGetValue(useragent, out r);

            if (r == null)
            {
                r = new Browser(useragent);

                try
                {
                    r.CheckPlatform();
                    r.CheckBrowsers();
                    r.CheckVersion();
                }
                catch (Exception e)
                {
                    // A failing check is only logged; the partly filled Browser is still cached
                    // and returned.
                    MyLog.Error("UserAgent parse failed: " + useragent + " " + e.Message);
                }

                var myEntry = new MemoryCacheEntryOptions().SetSize(1);

                if (string.IsNullOrEmpty(useragent) == false)
                    BrowserCache.Set(useragent, r, myEntry);
            }
            else
            {
                r.Cached = true;
                MyLog.Debug("BrowserCache Hit: {0} => {1}", useragent, r.ToString());
            }

            return r;
        }
    }
}
