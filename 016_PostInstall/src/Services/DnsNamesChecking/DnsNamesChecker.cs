/*
 * Resolves a list of host names through DNS and reports the ones that fail. Check runs one pass
 * over every name. While any names stay unresolved, it waits five seconds and re-checks only
 * those. Each pass returns a fresh CheckResult, which becomes the input to the next pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

using Microsoft.Extensions.Logging;

namespace PostInstall.Services.DnsNamesChecking;

internal sealed class DnsNamesChecker(ILogger<DnsNamesChecker> logger) : IDnsNamesChecker
{
    public CheckResult Check(IReadOnlyList<string> listToCheck, bool retry)
    {
        // Even with retry off, the loop runs once, so one extra wait and re-check can happen. With
        // retry on there are up to six passes and 25 seconds of sleep.
        var retryCount = retry ? 5 : 1;

        var dnsNames = CheckDnsNamesInternal(new(listToCheck));

        for (var i = 0; i < retryCount; i++)
        {
            // all names are resolved
            if (dnsNames.Unresolved.Count == 0)
            {
                return dnsNames;
            }

            Thread.Sleep(5000);

            dnsNames = CheckDnsNamesInternal(dnsNames);
        }

        return dnsNames;
    }

    private CheckResult CheckDnsNamesInternal(CheckResult names)
    {
        var unresolvedNames = new List<string>();

        try
        {
            logger.LogInformation("Check: `{Values}`", string.Join(", ", names.Unresolved));

            // All lookups start at once here, and the loop below blocks on each in turn. A
            // duplicate name makes ToDictionary throw, so the outer catch returns the input
            // unchanged.
            var taskList = names.Unresolved.ToDictionary(name => name, async name => await Dns.GetHostAddressesAsync(name));

            foreach (var (name, task) in taskList)
            {
                try
                {
                    // A failed lookup throws when its result is read here; the catch below then
                    // marks that name as unresolved.
                    var ipAddresses = task.Result;
                    if (ipAddresses.Length == 0)
                    {
                        logger.LogInformation("IP address not found for domain: `{Name}`", name);
                        unresolvedNames.Add(name);
                    }
                    else
                    {
                        var value = string.Join(", ", ipAddresses.Select(ip => ip.ToString()));
                        logger.LogInformation("found IP addresses `{Addresses}` for domain: `{Name}`", value, name);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogInformation(ex, "Can't resolve: `{Name}`", name);
                    unresolvedNames.Add(name);
                }
            }

            if (unresolvedNames.Count > 0)
            {
                logger.LogInformation("Unresolved: `{Values}`", string.Join(", ", unresolvedNames));
            }

            return new CheckResult(unresolvedNames);
        }
        catch (Exception e)
        {
            logger.LogInformation(e, "general error");
            return names;
        }
    }
}
