/*
 * Keeps a per-group count of live website chats. It is seeded from the current S_WEBSITELINK
 * statistics, then kept current from phone-system insert and delete notifications.
 */
using System.Collections.Concurrent;
using SOLLAVEX.Configuration;

namespace XAPI.Wizards;

public sealed class LiveChatCounter : IDisposable
{
    private readonly IPhoneSystem PhoneSystem;

    private readonly
        ConcurrentDictionary<string /*group name*/, int /*count of chats*/> ChatCountPerGroup =
            new();

    public LiveChatCounter(IPhoneSystem phoneSystem)
    {
        using (var disposer = phoneSystem.InitializeStatistics("S_WEBSITELINK").GetDisposer())
        {
            foreach (var stat in disposer)
            {
                Process(stat, 1);
            }

            PhoneSystem = phoneSystem;
            // Handlers are attached only after the seed pass, and Dispose must run to detach them.
            PhoneSystem.Inserted += PhoneSystem_Updated;
            PhoneSystem.Deleted += PhoneSystem_Updated;
        }
    }

    public void Dispose()
    {
        PhoneSystem.Inserted -= PhoneSystem_Updated;
        PhoneSystem.Deleted -= PhoneSystem_Updated;
    }

    public int GetChatCount(string group)
    {
        // A group with no recorded chats returns 0, the default left by TryGetValue.
        ChatCountPerGroup.TryGetValue(group, out var result);
        return result;
    }

    private void PhoneSystem_Updated(object sender, NotificationEventArgs e)
    {
        // Any operation other than Added, such as Deleted, lowers the group's count by one.
        if (e.EntityName == "S_WEBSITELINK" && e.ConfObject is Statistics stat)
            Process(stat, e.Operation == UpdateOperation.Added ? 1 : -1);
    }

    private void Process(Statistics stat, int count)
    {
        string ownerGroup = stat["pv_owner_group"];
        // Chats with no owner group are not counted.
        if (!string.IsNullOrEmpty(ownerGroup))
            ChatCountPerGroup.AddOrUpdate(ownerGroup, count, (_, val) => val + count);
    }
}
