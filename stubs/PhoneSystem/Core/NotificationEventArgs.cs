// Stand-in for the configuration object model: arguments of the Inserted/Updated/Deleted
// notifications a PhoneSystem raises for every change of the configuration store.
namespace SOLLAVEX.Configuration;

public class NotificationEventArgs : EventArgs
{
    /// <summary>Entity (table) name: "DN", "GRP", "PARAMETER", a statistics name such as "S_LASTLOGIN"...</summary>
    public string EntityName { get; init; }

    /// <summary>Id of the changed record.</summary>
    public int RecID { get; init; }

    /// <summary>Same as <see cref="RecID"/>.</summary>
    public int Id => RecID;

    public UpdateOperation Operation { get; init; }

    public NotificationEventArgs() { }

    public NotificationEventArgs(string entityName, int recId, object confObject, UpdateOperation operation) =>
        (EntityName, RecID, ConfObject, Operation) = (entityName, recId, confObject as IOMSnapshot, operation);

    /// <summary>The object as stored after the change (before it, for a delete).</summary>
    public IOMSnapshot ConfObject { get; init; }

    /// <summary>A copy of the notification (to be queued apart from the one raised).</summary>
    public NotificationEventArgs Clone() => (NotificationEventArgs)MemberwiseClone();
}
