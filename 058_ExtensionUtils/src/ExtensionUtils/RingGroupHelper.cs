/*
 * Creates a tenant ring group with a 20-second ring time and returns it to the caller; nothing
 * here saves it.
 */
using SOLLAVEX.Configuration;
namespace ExtensionUtils;

public static class RingGroupHelper
{
    /// <summary>
    /// Creates a standard <see cref="RingGroup" /> for <paramref name="tenant"/> with a rigng timeout of 20s.
    /// </summary>
    /// <param name="newDn">New <see cref="RingGroup" /> number.</param>
    /// <param name="tenant">Tenant.</param>
    /// <returns><see cref="RingGroup" />.</returns>
    public static RingGroup CreateRingGroup(string newDn, Tenant tenant)
    {
        var ringGroup = tenant.CreateRingGroup(newDn);
        ringGroup.RingTime = 20;
        return ringGroup;
    }
}
