/*
 * Keeps the last built protobuf item for each entity, keyed by entity ID, and turns configuration
 * and call events into messages for clients. Reload fills the state from getAllEntities,
 * GetFullState builds full messages from it, and GetEntityUpdate and GetCallsUpdate return delta
 * messages, or null when nothing changed. Subclasses supply the entity list and build the root,
 * item and delete messages.
 */
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using SOLLAVEX.Configuration;
using ActiveConnection = SOLLAVEX.Configuration.ActiveConnection;

namespace MyPhoneServer.Common;

internal abstract class CallUpdater<TExtensionType, TMessageTypeRoot, TMessageTypeItem> 
    where TExtensionType: DN 
    where TMessageTypeRoot: class, ICallUpdaterMessage<TExtensionType,TMessageTypeItem>, ProtoBuf.IExtensible 
    where TMessageTypeItem: class, ICallUpdaterItem<TExtensionType,TMessageTypeItem>, ProtoBuf.IExtensible, IExtensibleExt
{
    /// <summary>
    /// Last built state per entity ID; deltas are computed against it.
    /// </summary>
    private readonly Dictionary<int, TMessageTypeItem> itemStates = new();
    /// <summary>
    /// Created when each closed generic type is first initialized, from
    /// InjectionVariables.LoggerFactory.
    /// </summary>
    private static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.CallUpdater");
    // This builds top level protobuf message type of the type of this updater
    protected abstract TMessageTypeRoot buildRootMessageType(ActionType type);
    // This builds the message used to signal that an item was deleted
    protected abstract TMessageTypeRoot buildDeleteItemMessage(int id);
    // This method is used internally for reloading the configuration 
    protected abstract IArrayDisposer<TExtensionType>? getAllEntities();
    // This help the updater building one item. 
    protected abstract TMessageTypeItem? buildItem(TExtensionType entity);

    internal TMessageTypeRoot GetFullState()
    {
        var res = buildRootMessageType(ActionType.FullUpdate);            
        res.Items.AddRange(itemStates.Select(x => x.Value.GetFullState()));
        return res;
    }
                
    /// <summary>
    /// Ids with no stored state are skipped, and the action type defaults to FullUpdate.
    /// </summary>
    internal TMessageTypeRoot GetFullState(IEnumerable<int> set_of_entities, ActionType typeofUpdate = MyPhone.Notifications.ActionType.FullUpdate)
    {
        var res = buildRootMessageType(typeofUpdate);
        res.Items.AddRange(set_of_entities.Select(x =>
        {
            itemStates.TryGetValue(x, out var item);
            return item;
        }).Where(x => x != null).Select(x => x!.GetFullState()));
        return res;
    }

    public void Reload()
    {
        try
        {
            // Cleared first, so an exception leaves only the entities added before it.
            itemStates.Clear();
            using var data = getAllEntities();
            foreach (var ag in data!)
            {
                // Null entities are skipped; the entity ID is the key.
                if (ag != null && buildItem(ag) is { } item) itemStates[ag.ID] = item;
            }
        }
        catch (Exception ex)
        {
            // Errors are logged, not rethrown.
            Log.LogError(ex, "Cannot reload parking states");                
        }                            
    }


    internal TMessageTypeRoot GetCallsUpdate(TExtensionType pe, Operation op, ActiveConnection ac)
    {
        // Entities without stored state produce no message.
        if (itemStates.TryGetValue(pe.ID, out var itemli))
        {
            // A null result from UpdateCalls means no message is sent.
            var res = itemli.UpdateCalls(op, ac);
            if (res != null)
            {
                var msg = buildRootMessageType(ActionType.Updated);
                msg.Items.Add(res);
                return msg;
            }
        }
        return default;
    }
                
    public TMessageTypeRoot GetEntityUpdate(Operation op, TExtensionType pe)
    {
        // Unknown entity: a non-delete event adds it and sends its full item; a delete sends
        // nothing.
        if (!itemStates.TryGetValue(pe.ID, out var pl))
        {
            if (op != Operation.Deleted)
            {
                // Probably a new item added to configuration, add it to statefull updater
                pl = buildItem(pe);
                if (pl == null) return default;
                itemStates[pe.ID] = pl;
                var res = buildRootMessageType(ActionType.Updated);
                res.Items.Add(pl);
                return res;
            }
        }
        else if (pl.Id.HasValue)
        {
            // Probably configuration update change 
            if (op == Operation.Deleted)
            {
                // Known entity deleted: the delete message is built and its state removed.
                var res = buildDeleteItemMessage(pl.Id.Value);
                itemStates.Remove(pl.Id.Value);
                return res;
            }
            else
            {
                // Other changes send only the delta from Update, or nothing when it returns null.
                var update = pl.Update(pe);
                if (update != null)
                {
                    var res = buildRootMessageType(ActionType.Updated);
                    res.Items.Add(update);
                    return res;
                }
            }
        }
        // No change
        return default(TMessageTypeRoot);
    }
}
