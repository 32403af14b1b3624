/*
 * Keeps a tenant's blocked caller numbers as tenant properties named BLACKLIST_ plus a four-digit
 * position, such as BLACKLIST_0001. Reading lists those properties in name order, which the zero
 * padding makes the stored order. Writing maps each entry to its position, updates only slots that
 * changed, creates new ones and deletes slots past the new length, all in one batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLLAVEX.Configuration;

namespace ConfigurationManagementModel;

/// <summary>
/// Implementation for blacklisted numbers.
/// </summary>
internal class PhoneBlackList(IPhoneSystem ps) : IPhoneBlackList
{
    private IPhoneSystem PhoneSystem { get; } = ps;

    private const string BlackListPrefix = "BLACKLIST_";

    public PhoneBlackListEntry[] GetPhoneBlackListEntries()
    {
        using var tenant = PhoneSystem.GetTenant();
        using var props = tenant.GetProperties().GetDisposer();
        return props.Where(x => x.Name.StartsWith(BlackListPrefix, StringComparison.Ordinal)).OrderBy(x => x.Name)
            .Select(x => new PhoneBlackListEntry
            {
                CallerID_orig = x.Value,
                CallerID = x.Value,
                Description = x.Description
            }).ToArray();
    }

    public void SetPhoneBlackListEntries(PhoneBlackListEntry[] entries)
    {
        using var tenant = PhoneSystem.GetTenant();
        using var updateBatch = PhoneSystem.CreateBatch("Blacklisted numbers update");

        var old = tenant.Properties.Where(x => x.Name.StartsWith(BlackListPrefix, StringComparison.Ordinal))
            .ToDictionary(x => x.Name);
        var updates = new List<TenantProperty>();
        var i = 1;
        // Only the first 9999 entries are kept, the most that four-digit names can number.
        foreach (var entry in entries.Take(Constants.MaxBlackListEntries))
        {
            var entryName = BlackListPrefix + i.ToString("D4");

            if (old.TryGetValue(entryName, out var x))
            {
                if (x.Value != entry.CallerID || x.Description != entry.Description)
                {
                    x.Value = entry.CallerID;
                    x.Description = entry.Description;
                    updates.Add(x);
                }

                // Removing each matched slot leaves in old only the slots past the new list
                // length, and those are deleted below.
                old.Remove(entryName);
            }
            else
            {
                var prop = tenant.CreateOrGetProperty(entryName);
                prop.Description = entry.Description;
                prop.Value = entry.CallerID;
                updates.Add(prop);
            }

            i++;
        }

        updateBatch.AppendDelete(old.Values.ToArray<IOMSnapshot>());
        updateBatch.AppendUpdate(updates.ToArray());

        // Nothing is committed and no change is signalled when every slot already matched;
        // PhoneBlackListChanged runs while the commit result is still held.
        if (!updateBatch.IsEmpty)
        {
            using (updateBatch.Commit([]))
                PhoneSystem.PhoneBlackListChanged();
        }
    }
}
