// Stand-in for the configuration object model: an index of configuration objects by a key computed
// from each object (CreateLookup). It is built on first use and rebuilt after a change of the
// objects it indexes (by entity name, or by type when none is given), which also raises Updated.
namespace SOLLAVEX.Configuration;

public interface IOMLookup<TKey, TValue> : IDisposable
{
    /// <summary>The objects with this key (empty when none).</summary>
    TValue[] Lookup(TKey key);

    IEnumerable<TKey> Keys { get; }

    event EventHandler Updated;
}

internal sealed class OMLookup<TKey, TValue> : IOMLookup<TKey, TValue>
{
    private readonly object sync = new();
    private readonly PhoneSystem root;
    private readonly Func<IEnumerable<TValue>> loader;
    private readonly Func<TValue, TKey> keySelector;
    private readonly string entityName;
    private readonly IEqualityComparer<TKey> comparer;
    private Dictionary<TKey, TValue[]> index;

    public OMLookup(PhoneSystem root, Func<IEnumerable<TValue>> loader, Func<TValue, TKey> keySelector, string entityName, IEqualityComparer<TKey> comparer)
    {
        this.root = root;
        this.loader = loader;
        this.keySelector = keySelector;
        this.entityName = entityName;
        this.comparer = comparer ?? EqualityComparer<TKey>.Default;
        root.Inserted += OnChanged;
        root.Updated += OnChanged;
        root.Deleted += OnChanged;
    }

    public event EventHandler Updated;

    private Dictionary<TKey, TValue[]> Index
    {
        get
        {
            lock (sync)
                return index ??= (loader() ?? [])
                    .Select(v => (Key: keySelector(v), Value: v))
                    .Where(p => p.Key != null)
                    .GroupBy(p => p.Key, p => p.Value, comparer)
                    .ToDictionary(g => g.Key, g => g.ToArray(), comparer);
        }
    }

    public TValue[] Lookup(TKey key) => key != null && Index.TryGetValue(key, out var found) ? found : [];

    public IEnumerable<TKey> Keys => Index.Keys.ToArray();

    private void OnChanged(object sender, NotificationEventArgs e)
    {
        if (entityName != null ? e.EntityName != entityName : e.ConfObject is not TValue)
            return;
        lock (sync)
            index = null;
        Updated?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        root.Inserted -= OnChanged;
        root.Updated -= OnChanged;
        root.Deleted -= OnChanged;
    }
}
