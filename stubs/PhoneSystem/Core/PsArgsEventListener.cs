// Stand-in for the configuration object model: calls handlers for every insert, update and delete
// notification the given phone system raises, whatever the kind of object. Nothing is heard before
// SetArgsHandler; Dispose stops it.
namespace SOLLAVEX.Configuration;

public class PsArgsEventListener : IDisposable
{
    private Action<NotificationEventArgs> updated;
    private Action<NotificationEventArgs> inserted;
    private Action<NotificationEventArgs> deleted;
    private bool listening;

    public PsArgsEventListener(IPhoneSystem phoneSystem) => PS = phoneSystem;

    /// <summary>The phone system the listener listens to.</summary>
    public IPhoneSystem PS { get; }

    /// <summary>Sets the handlers (any may be null) and starts listening.</summary>
    public void SetArgsHandler(Action<NotificationEventArgs> updated, Action<NotificationEventArgs> inserted, Action<NotificationEventArgs> deleted)
    {
        this.updated = updated;
        this.inserted = inserted;
        this.deleted = deleted;
        if (listening) return;
        listening = true;
        PS.Inserted += OnInserted;
        PS.Updated += OnUpdated;
        PS.Deleted += OnDeleted;
    }

    private void OnInserted(object sender, NotificationEventArgs e) => inserted?.Invoke(e);

    private void OnUpdated(object sender, NotificationEventArgs e) => updated?.Invoke(e);

    private void OnDeleted(object sender, NotificationEventArgs e) => deleted?.Invoke(e);

    public virtual void Dispose()
    {
        if (!listening) return;
        listening = false;
        PS.Inserted -= OnInserted;
        PS.Updated -= OnUpdated;
        PS.Deleted -= OnDeleted;
    }
}
