// Stand-in for the configuration object model: the connection to the phone system's
// configuration. Declared in parts (partial) so that members for other areas can be added in
// files of their own (IPhoneSystem.<Area>.cs), implemented in PhoneSystem.<Area>.cs.
namespace SOLLAVEX.Configuration;

public partial interface IPhoneSystem
{
    event EventHandler<NotificationEventArgs> Inserted;
    event EventHandler<NotificationEventArgs> Updated;
    event EventHandler<NotificationEventArgs> Deleted;

    T[] GetAll<T>() where T : class, IOMSnapshot;

    T[] GetOnly<T>(params int[] ids) where T : class, IOMSnapshot;

    T GetByID<T>(int id) where T : class, IOMSnapshot;

    IOMTransaction CreateBatch(string name = null);

    /// <summary>A new batch (as CreateBatch).</summary>
    IOMTransaction OMTransaction();

    /// <summary>How many objects of each kind the store holds.</summary>
    IEnumerable<KeyValuePair<string, string>> GetCacheHealthReport();

    /// <summary>The connection to the configuration is open.</summary>
    bool Connected { get; }

    /// <summary>Closes the connection.</summary>
    void Disconnect();
}
