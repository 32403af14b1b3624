// Stand-in for the configuration object model: the root object a program connects with. All
// roots of a process share one ConfigurationStore (the JSON file in the app data folder), so all
// programs of the back end see one configuration; each root raises the notifications of every
// change. Members are grouped by area in partial files (PhoneSystem.<Area>.cs).
namespace SOLLAVEX.Configuration;

public partial class PhoneSystem : IPhoneSystem
{
    private static PhoneSystem root;
    private static readonly object RootSync = new();

    internal ConfigurationStore Store { get; private set; }

    private bool connected;

    /// <summary>Connects to the store in the app data folder (the configuration server's address and account are not needed).</summary>
    private PhoneSystem()
    {
        Store = ConfigurationStore.For(ConfigurationStore.DefaultPath);
        Store.Attach(this);
        connected = true;
    }

    /// <summary>The process's connection; made with default settings on first use unless Reset made one.</summary>
    public static PhoneSystem Root
    {
        get
        {
            lock (RootSync)
                return root ??= new PhoneSystem();
        }
    }

    /// <summary>Makes a new connection and the process's Root (earlier connections stay open).</summary>
    public static PhoneSystem Reset(string applicationName, string host, int port, string user, string password)
    {
        var ps = new PhoneSystem();
        lock (RootSync)
            root = ps;
        return ps;
    }

    /// <summary>As above; the connection's further options (none of them used here) are ignored.</summary>
    public static PhoneSystem Reset(string applicationName, string host, int port, string user, string password,
        object options, object callback, object tag) => Reset(applicationName, host, port, user, password);

    /// <summary>Closes the process's connection (Root); the next use of Root connects again.</summary>
    public static void Shutdown()
    {
        lock (RootSync)
        {
            root?.Disconnect();
            root = null;
        }
    }

    public bool WaitForConnect(TimeSpan timeout) => connected;

    public bool Connected => connected;

    /// <summary>
    /// Closes the connection: its notifications stop and the objects read through it can no longer
    /// be read (PhoneSystemException); the next request through this root connects again.
    /// </summary>
    public void Disconnect()
    {
        lock (Store)
        {
            Store.Detach(this);
            connected = false;
        }
    }

    /// <summary>Opens the connection again when it was closed (before a request through it).</summary>
    internal void Reconnect()
    {
        lock (Store)
        {
            if (connected) return;
            Store.Attach(this);
            connected = true;
        }
    }

    public event EventHandler<NotificationEventArgs> Inserted;
    public event EventHandler<NotificationEventArgs> Updated;
    public event EventHandler<NotificationEventArgs> Deleted;

    internal void Notify(UpdateOperation operation, NotificationEventArgs args)
    {
        var handler = operation switch
        {
            UpdateOperation.Inserted => Inserted,
            UpdateOperation.Updated => Updated,
            _ => Deleted,
        };
        // a listener's fault is its own: the writer's save stands, as when the server sends the notification
        foreach (var listener in handler?.GetInvocationList() ?? [])
            try { ((EventHandler<NotificationEventArgs>)listener)(this, args); }
            catch (Exception e) { System.Diagnostics.Trace.TraceError("listener of {0}: {1}", args.EntityName, e); }
    }

    /// <summary>Binds a new object to this connection; it is stored at its first Save.</summary>
    internal T New<T>() where T : OMObject, new() => new T { Root = this };

    public T[] GetAll<T>() where T : class, IOMSnapshot => Store.Query<T>(this);

    public T[] GetOnly<T>(params int[] ids) where T : class, IOMSnapshot =>
        ids.Select(GetByID<T>).Where(o => o != null).ToArray();

    public T GetByID<T>(int id) where T : class, IOMSnapshot => id == 0 ? null : Store.Get<T>(this, id);

    public IOMTransaction CreateBatch(string name = null) => new OMTransaction(this, name);

    IOMTransaction IPhoneSystem.OMTransaction() => CreateBatch();

    public IEnumerable<KeyValuePair<string, string>> GetCacheHealthReport() =>
        GetAll<OMObject>().GroupBy(o => o.EntityName).OrderBy(g => g.Key)
            .Select(g => KeyValuePair.Create(g.Key, g.Count().ToString()));
}
