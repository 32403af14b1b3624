/*
 * License parameters as a name-to-value map, plus the external and internal FQDN and a domain
 * code.
 */
using System.Collections.Generic;

namespace _BRIVOLIA.BackupRestore;

public class LicenseInformation
{
    /// <summary>
    /// Readonly only fixes the dictionary reference; entries can still be added or changed.
    /// </summary>
    public readonly Dictionary<string, string> LicParams = new Dictionary<string, string>();
    public string? ExternalFqdn { get; set; }
    public string? InternalFqdn { get; set; }
    public string? FqdnDomainCode { get; set; }
}
