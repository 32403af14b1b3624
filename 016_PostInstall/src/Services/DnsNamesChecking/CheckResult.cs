/*
 * Holds the host names left unresolved after a check; an empty list means every name resolved.
 */
using System.Collections.Generic;

namespace PostInstall.Services.DnsNamesChecking;

public sealed class CheckResult
{
    public IReadOnlyList<string> Unresolved { get; }

    internal CheckResult(IReadOnlyList<string> unresolved)
    {
        Unresolved = unresolved;
    }
}
