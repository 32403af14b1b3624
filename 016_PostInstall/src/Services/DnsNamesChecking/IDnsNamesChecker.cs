/*
 * Checks a read-only list of DNS names, with a retry flag, and returns a CheckResult.
 */
using System.Collections.Generic;

namespace PostInstall.Services.DnsNamesChecking;

public interface IDnsNamesChecker {
	CheckResult Check(IReadOnlyList<string> listToCheck, bool retry);
}
