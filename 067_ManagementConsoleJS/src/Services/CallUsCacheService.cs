/*
 * Finds click-to-call DNs by their C2CID property through a lookup built over the phone system's
 * DNs, which the service owns and releases on Dispose.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;

namespace ManagementConsoleJS.Services;

class CallUsCacheService : IDisposable, ICallUsCacheService
{
    private readonly ILogger<CallUsCacheService> _logger;
    private readonly IOMLookup<string, DN> c2cLookup;

    public CallUsCacheService(IPhoneSystem phoneSystem, ILogger<CallUsCacheService> logger)
    {
        _logger = logger;
        // Keys each DN by its C2CID property value, so several DNs can share one key.
        c2cLookup = phoneSystem.CreateLookup(phoneSystem.GetDN, (DN x) => x.GetPropertyValue("C2CID"));
    }

    public void Dispose() => c2cLookup.Dispose();

    /// <summary>
    /// Find Click to Call DN by C2CID
    /// </summary>
    /// <param name="c2cid">C2CID</param>
    /// <returns>First Dn or NULL</returns>
    public DN GetClicktoCallDN(string c2cid)
    {
        try
        {
            // Returns the first DN when several share the C2CID, and null when none matches or the
            // lookup yields null.
            return c2cLookup.Lookup(c2cid)?.FirstOrDefault() ?? null;
        }
        catch (Exception ex)
        {
            // Lookup failures are logged as warnings and reported as null instead of being thrown.
            _logger.LogWarning("Can't access {C2cid}: {Message}", c2cid, ex.Message);
            return null;
        }
    }
}
