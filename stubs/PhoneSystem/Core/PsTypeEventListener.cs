// Stand-in for the configuration object model: calls handlers for the inserts, updates and
// deletes of one kind of configuration object (type T, and the entity name when one is given)
// that the process's PhoneSystem.Root notifies; a "DN" listener hears every kind of DN, groups too. Nothing is heard before SetTypeHandler; Dispose
// stops it.
namespace SOLLAVEX.Configuration;

public class PsTypeEventListener<T> : IDisposable where T : class
{
    private readonly string entityName;
    private PhoneSystem root;
    private Action<T> updated;
    private Action<T> inserted;
    private Action<T, int> deleted;
    private Func<T, bool> filter;

    public PsTypeEventListener(string entityName = null) => this.entityName = entityName;

    /// <summary>The phone system the listener listens to.</summary>
    public PhoneSystem PS => root ?? PhoneSystem.Root;

    /// <summary>Sets the handlers (any may be null); only objects passing <paramref name="filter"/> (when given) reach them. The deleted handler gets the record id too.</summary>
    public void SetTypeHandler(Action<T> updated, Action<T> inserted, Action<T, int> deleted, Func<T, bool> filter = null)
        => SetTypeHandler(updated, inserted, deleted, filter, null);

    /// <summary>As above; <paramref name="existing"/> (when given) gets each stored object that passes the filter now.</summary>
    public void SetTypeHandler(Action<T> updated, Action<T> inserted, Action<T, int> deleted, Func<T, bool> filter, Action<T> existing)
    {
        this.updated = updated;
        this.inserted = inserted;
        this.deleted = deleted;
        this.filter = filter;
        if (existing != null)
            foreach (var item in PhoneSystem.Root.GetAll<OMObject>().Where(o => entityName == null || o.EntityName == entityName).OfType<T>().Where(x => filter == null || filter(x)))
                existing(item);
        if (root != null) return;
        root = PhoneSystem.Root;
        root.Inserted += OnInserted;
        root.Updated += OnUpdated;
        root.Deleted += OnDeleted;
    }

    private bool Accepts(NotificationEventArgs e, out T item)
    {
        item = e.ConfObject as T;
        return item != null && (entityName == null || e.EntityName == entityName || entityName == "DN" && item is DN) && (filter == null || filter(item));
    }

    private void OnInserted(object sender, NotificationEventArgs e)
    {
        if (Accepts(e, out var item)) inserted?.Invoke(item);
    }

    private void OnUpdated(object sender, NotificationEventArgs e)
    {
        if (Accepts(e, out var item)) updated?.Invoke(item);
    }

    private void OnDeleted(object sender, NotificationEventArgs e)
    {
        if (Accepts(e, out var item)) deleted?.Invoke(item, e.RecID);
    }

    public virtual void Dispose()
    {
        var ps = root;
        if (ps == null) return;
        ps.Inserted -= OnInserted;
        ps.Updated -= OnUpdated;
        ps.Deleted -= OnDeleted;
        root = null;
    }
}
