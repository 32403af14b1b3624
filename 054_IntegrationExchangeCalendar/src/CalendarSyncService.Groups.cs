/*
 * The mailbox groups the calendar sync watches: the e-mail addresses of the phone system's
 * extensions, grouped by the EWS address that serves them (the configured one, or the one
 * autodiscover finds for the mailbox), in groups of at most MAX_GROUP_SIZE, the number of
 * subscriptions one streaming connection may carry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GenericUtilsNet;
using Microsoft.Exchange.WebServices.Autodiscover;
using Microsoft.Exchange.WebServices.Data;
using SOLLAVEX.Configuration;

namespace Integration.Exchange.Calendar
{
    public sealed partial class CalendarSyncService
    {
        private const int MAX_GROUP_SIZE = 200;

        private static IEnumerable<string[]> GetGroups(IExchangeCredentials credentials)
        {
            List<string> emails;
            using (var extensions = PhoneSystem.Root.GetExtensions().GetDisposer())
            {
                emails = extensions.Select(x => x.EmailAddress?.Trim())
                    .Where(x => !string.IsNullOrEmpty(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            var service = new ExchangeService(credentials.Version) { Credentials = credentials.Credentials, UseDefaultCredentials = false };
            var byServer = emails.GroupBy(email =>
            {
                if (!string.IsNullOrEmpty(credentials.ServerURL))
                {
                    return credentials.ServerURL;
                }
                try
                {
                    return new AutodiscoverService(service).GetEwsUrl(email, IsHttps).ToString();
                }
                catch (Exception ex)
                {
                    LoggerNet.Log.Error("Autodiscover failed for {0}: {1}", email, ex.Message);
                    return string.Empty;
                }
            });

            return byServer.SelectMany(server => server.GetEnumerableOfEnumerables(MAX_GROUP_SIZE)).Select(x => x.ToArray()).ToList();
        }

        private static bool IsHttps(string redirectionUrl) =>
            Uri.TryCreate(redirectionUrl, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;
    }
}
