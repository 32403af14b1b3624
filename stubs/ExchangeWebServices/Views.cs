/*
 * Stand-in for the Exchange web services client: paged views and the result sets of FindItem,
 * FindFolder and SyncFolderItems.
 */
namespace Microsoft.Exchange.WebServices.Data;

public sealed class ItemView
{
    public ItemView(int pageSize)
    {
        // This stub keeps any page size, including zero or less, where the Exchange client's view
        // throws ArgumentException for a size below one.
        PageSize = pageSize;
    }

    public int PageSize { get; }

    /// <summary>
    /// This stub accepts a negative offset without a check, where the Exchange client's view throws
    /// ArgumentException.
    /// </summary>
    public int Offset { get; set; }

    public PropertySet PropertySet { get; set; }
}

public sealed class FolderView
{
    public FolderView(int pageSize)
    {
        PageSize = pageSize;
    }

    public int PageSize { get; }

    public int Offset { get; set; }
}

public sealed class FindItemsResults<TItem> : IEnumerable<TItem> where TItem : Item
{
    internal FindItemsResults(List<TItem> items, bool moreAvailable, int? nextPageOffset)
    {
        Items = items;
        MoreAvailable = moreAvailable;
        NextPageOffset = nextPageOffset;
    }

    public IList<TItem> Items { get; }

    public bool MoreAvailable { get; }

    public int? NextPageOffset { get; }

    public IEnumerator<TItem> GetEnumerator() => Items.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class FindFoldersResults : IEnumerable<Folder>
{
    internal FindFoldersResults(List<Folder> folders)
    {
        Folders = folders;
    }

    public IList<Folder> Folders { get; }

    public IEnumerator<Folder> GetEnumerator() => Folders.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class ItemChange
{
    public ChangeType ChangeType { get; internal set; }

    /// <summary>The changed item; null for a deletion.</summary>
    public Item Item { get; internal set; }

    public ItemId ItemId { get; internal set; }
}

public sealed class ChangeCollection<TChange> : IEnumerable<TChange>
{
    private readonly List<TChange> changes;

    internal ChangeCollection(List<TChange> changes, string syncState, bool moreChangesAvailable)
    {
        this.changes = changes;
        SyncState = syncState;
        MoreChangesAvailable = moreChangesAvailable;
    }

    public int Count => changes.Count;

    public string SyncState { get; }

    public bool MoreChangesAvailable { get; }

    public IEnumerator<TChange> GetEnumerator() => changes.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
