/*
 * Treats two blacklist entries as equal when both their address and mask strings match, and builds
 * the hash from those same two fields.
 */
using System.Diagnostics.CodeAnalysis;
using SOLLAVEX.Configuration;

namespace ExtensionUtils
{
  public class BlackListEntryComparer : IEqualityComparer<BlackListEntry>
  {
    public bool Equals(BlackListEntry x, BlackListEntry y)
    {
      return x?.IPAddr == y?.IPAddr && x?.IPMask == y?.IPMask;
    }

    public int GetHashCode([DisallowNull] BlackListEntry obj)
    {
      return (obj.IPAddr?.GetHashCode() ?? 0) ^ (obj.IPMask?.GetHashCode() ?? 0);
    }
  }
}
