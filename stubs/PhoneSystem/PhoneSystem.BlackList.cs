// Stand-in for the configuration object model: the IP block/allow list.
namespace SOLLAVEX.Configuration;

public partial class PhoneSystem
{
    public BlackListEntry[] GetBlackListEntries() => GetAll<BlackListEntry>();

    public BlackListEntry CreateBlackListEntry() => New<BlackListEntry>();

    /// <summary>Saves the entries in one transaction.</summary>
    public void UpdateBlackListEntries(IEnumerable<BlackListEntry> entries)
    {
        using var batch = CreateBatch("BlackList update");
        batch.AppendUpdate(entries.ToArray<IOMSnapshot>());
        batch.Commit();
    }

    /// <summary>Deletes the entries in one transaction.</summary>
    public void DeleteBlackListEntries(IEnumerable<BlackListEntry> entries)
    {
        using var batch = CreateBatch("BlackList delete");
        batch.AppendDelete(entries.ToArray<IOMSnapshot>());
        batch.Commit();
    }

    /// <summary>Tells the listeners of this process that the blocked caller numbers (tenant properties BLACKLIST_...) changed.</summary>
    public void PhoneBlackListChanged()
    {
        var tenant = GetTenant();
        Notify(UpdateOperation.Updated, new NotificationEventArgs
        {
            EntityName = "PHONEBLACKLIST", RecID = tenant.ID, Operation = UpdateOperation.Updated, ConfObject = tenant
        });
    }
}
