/*
 * Answers whether a click-to-call name is taken, either by a DN whose C2CID property equals it or
 * by a website link statistics record of that name. DNs are found through a lookup built once from
 * all DNs, keyed by C2CID.
 */
using SOLLAVEX.Configuration;
using XAPI.Validators;

namespace XAPI.Services;

public class WebSiteLinkUniqService : IWebSiteLinkUniqService
{
    private readonly object _sync = new object();

    private readonly IOMLookup<string, DN> c2cLookup;

    private readonly IPhoneSystem _phoneSystem;

    public WebSiteLinkUniqService(IPhoneSystem phoneSystem)
    {
        c2cLookup = phoneSystem.CreateLookup((Func<IEnumerable<DN>>)phoneSystem.GetDN, (Func<DN, string>)((DN x) => x.GetPropertyValue("C2CID")), "DN");
        _phoneSystem = phoneSystem;
    }

    public bool Has(string name, string? exceptDn = null, int? exceptId = 0)
    {
        // A DN whose number equals exceptDn, ignoring case, is skipped, so a DN can keep its own
        // link; with no exceptDn every match counts.
        if (GetClicktoCallDNS(name).Any((DN dn) => string.IsNullOrEmpty(exceptDn) || !dn.Number.Equals(exceptDn, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        using SOLLAVEX.Configuration.Statistics statistics = _phoneSystem.CreateStatistics("S_WEBSITELINK", name);
        // A record ID of 0 counts as absent; a null exceptId excludes no record.
        if (statistics != null && statistics.ID != 0 && (!exceptId.HasValue || statistics.ID != exceptId))
        {
            return true;
        }

        return false;
    }

    public bool HasMoreThanOnePersonal(string c2cid)
    {
        return GetClicktoCallDNS(c2cid).Length > 1;
    }

    private DN[] GetClicktoCallDNS(string c2cid)
    {
        // Calls to the shared lookup are serialized. Any exception is passed on to the caller, so
        // Has and HasMoreThanOnePersonal never treat a failed lookup as finding no DNs.
        lock (_sync)
        {
            return c2cLookup.Lookup(c2cid);
        }
    }
}
