/*
 * Resolves a host name to its first IPv4 address by sending an A query through one shared
 * LookupClient instead of the system resolver. Every failure, whether an exception or an answer
 * with no A record, is logged and returns null.
 */
using System.Net;
using DnsClient;
using DnsClient.Protocol;

namespace McuRouter
{
    public class DnsUtils
    {
        private static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();
        private static readonly LookupClient lookup = new();
        
        public static async Task<IPAddress?> NoCacheDnsResolveAsync(string host)
        {
            try
            {
                var response = await lookup.QueryAsync(host, QueryType.A, QueryClass.IN);
                if (response.Answers.ARecords().FirstOrDefault() is { } record)
                {
                    MyLog.Info("Host {0} resolves to {1} [nocache]", host, record.Address.ToString());
                    return record.Address;
                }
            }
            catch
            {
            }
            MyLog.Info("Host {0} DNS Lookup Failed [nocache]", host);
            return null;
        }
    }
}
