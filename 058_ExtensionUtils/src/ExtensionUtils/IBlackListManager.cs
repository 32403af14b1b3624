/*
 * Contracts for IP blocking. IBlackListManager blocks an address, optionally for a given TimeSpan,
 * and answers block and whitelist checks for either an IPAddress or its string form. The internal
 * IBlackListMonitor reads status and inserts or updates entries.
 */
using System;
using System.Net;
using SOLLAVEX.Configuration;

namespace ExtensionUtils
{
    public interface IBlackListManager
    {
        void BlockIP(string clientIP, string userAgent, string desc, SOLLAVEXEventSource src);
        void BlockIP(string clientIP, string userAgent, string desc, SOLLAVEXEventSource src, TimeSpan duration);

        bool IsIpBlocked(IPAddress addr);
        bool IsIpBlocked(string clientIP);

        bool IsWhiteListed(IPAddress addr);
        bool IsWhiteListed(string clientIP);

        string GetSourceName(SOLLAVEXEventSource src);
    }

    internal interface IBlackListMonitor
    {
        /// <summary>Values of GetStatus.</summary>
        enum STATUS { NOT_FOUND = BlackListConsts.UNDEF, BLOCKED = BlackListConsts.BLACK, WHITELISTED = BlackListConsts.WHITE }

        int GetStatus(IPAddress addr);

        BlackListEntry InsertOrUpdateEntry(IPAddress addr, TimeSpan expires, string description);
    }
}
