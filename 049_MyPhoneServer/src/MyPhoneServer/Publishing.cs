/*
 * Maps notification entity names to object types and delivers change events to subscribers of
 * typed caches. Each publisher class U derives from Entity<T,U>, whose static constructor creates
 * a singleton U and reads the name from U's EntityName attribute. Subscription<T,U> holds a
 * multicast event of ISubscriber<T,U> listeners, and every event carries the publisher singleton.
 * PersistentObjectCache reads objects from SOLLAVEX.Configuration.PhoneSystem.Root by ID, while VirtualObjectCache
 * forwards to handlers supplied by its owner. Both concrete caches pass themselves to
 * ObjectModel.AddObjectCache in their constructors.
 */
namespace MyPhoneServer;


using System;
using System.Linq;
using System.Reflection;

using SOLLAVEX.Configuration;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using MyPhoneServer.Common;
using static MyPhoneServer.Common.InjectionVariables;

/// <summary>
/// Attribute to add the dataclass's name to the class of the notifier
/// </summary>
[AttributeUsage(System.AttributeTargets.Class)]
class EntityNameAttribute : Attribute
{
    public EntityNameAttribute(string name)
    {
        this.Name = name;
    }

    public string Name { get; }
}

/// <summary>
/// Base class of publishers to register publisher and accepted subscribers
/// </summary>
/// <typeparam name="T">Type of the object to publish</typeparam>
/// <typeparam name="U">Type of the publisher</typeparam>
public class Entity<T, U>
    where T : class
    where U : Entity<T, U>,new()
{
    /// <summary>
    /// Name of the object in the Configuration Notification Message
    /// </summary>
    public static string EntityName { get; private set; }

    /// <summary>
    /// Singleton of the publisher
    /// </summary>
    public static readonly U EntityType;

    /// <summary>
    /// Runs once per closed generic type, so each publisher gets its own EntityType and EntityName
    /// even when several share T, as the Statistics publishers do. First() throws
    /// InvalidOperationException if U has no EntityName attribute, so the null check only catches
    /// an attribute built with a null name. Either exception surfaces as
    /// TypeInitializationException on the first use of the type.
    /// </summary>
    static Entity()
    {
        EntityType = new U();

        EntityNameAttribute attr = typeof(U).GetTypeInfo().GetCustomAttributes(typeof(EntityNameAttribute), true).First() as EntityNameAttribute;
        string name = attr?.Name;
        if (name == null) throw new ArgumentNullException("U");
        EntityName = name;
    }

    /// <summary>
    /// A subscriber of this publisher: the form ClientManagerSubscriber lists its bases in.
    /// </summary>
    public interface ISubscriber : ISubscriber<T, U> { }
}

/// <summary>
/// Each class below binds a notification name to a publisher type and has no members.
/// RegistrationObject uses DN like DNObject but under its own name, so it has separate static
/// state.
/// </summary>
[EntityName("DN")]
public class DNObject : Entity<DN, DNObject> { }

[EntityName("PHONEBOOK")]
public class PhoneBookEntryObject : Entity<PhoneBookEntry, PhoneBookEntryObject> { }

[EntityName("GRP")]
public class GroupObject : Entity<Group, GroupObject> { }

[EntityName("PARAMETER")]
public class ParameterObject : Entity<Parameter, ParameterObject> { }

[EntityName("TENANT")]
public class TenantObject : Entity<Tenant, TenantObject> { }

[EntityName("CONNECTION")]
public class ActiveConnectionObject : Entity<ActiveConnection, ActiveConnectionObject> { }

[EntityName("CFGSERVER")]
public class ServerConnectionObject : Entity<PhoneSystem, ServerConnectionObject> { }

[EntityName("REGISTRATION")]
public class RegistrationObject : Entity<SOLLAVEX.Configuration.DN, RegistrationObject> { }

[EntityName("REGISTRAR")]
public class RegistrarObject : Entity<RegistrarRecord, RegistrarObject> { }

[EntityName("S_CONFERENCESTATE")]
public class ConferenceStateObject : Entity<Statistics, ConferenceStateObject> { }

[EntityName("STATISTICS")]
public class StatisticsObject : Entity<Statistics, StatisticsObject> { }

[EntityName("S_SCHEDULEDCONF")]
public class ScheduledConfObject : Entity<Statistics, ScheduledConfObject> { }

[EntityName("S_WMPOLLING")]
public class WmPollingConfObject : Entity<Statistics, WmPollingConfObject> { }

[EntityName("S_MISSEDCALLSSTAT")]
public class MissedCallsObject : Entity<Statistics, MissedCallsObject> { }

[EntityName("S_VOICEMAIL")]
public class VoiceMailEntryObject : Entity<Statistics, VoiceMailEntryObject> { }

[EntityName("S_RECORDINGDATA")]
public class RecordingDataEntryObject : Entity<Statistics, RecordingDataEntryObject> { }

[EntityName("S_PUSH")]
public class PushObject : Entity<Statistics, PushObject> { }

[EntityName("DNGRP")]
public class GroupMemberObject : Entity<GroupMember, GroupMemberObject> { }



/// <summary>
/// A somebody to inherit from generic Subscription class.
/// </summary>
/// <typeparam name="T">Type of the uses object for filtering</typeparam>
internal abstract class Subscription<T, U> : IObjectCache
        where T : class
        where U : Entity<T, U>, new()
{
    private static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.Subscription");

    /// Listener is called for change of the subscribed object
    public abstract void EventListener(Operation op, NotificationEventArgs obj);

    /// <summary>
    /// Delegate for update events of T
    /// </summary>
    /// <param name="op"></param>
    /// <param name="obj"></param>
    public delegate void UpdateInfo(Operation op, T obj, U name);

    /// <summary>
    /// Event handler of subscribed changes of type T
    /// </summary>
    public event UpdateInfo EventUpdated;
    /// <summary>
    /// Accepts any object but subscribes it only when it implements ISubscriber for exactly this T
    /// and U; otherwise nothing changes and false is returned.
    /// </summary>
    public bool SubscribeIfAccepted(object obj)
    {
        var subscriber = obj as ISubscriber<T,U>; 
        if (subscriber != null)
        {
            this.AddSubscriber(subscriber);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Works like SubscribeIfAccepted, but removes the listener instead of adding it.
    /// </summary>
    public bool UnsusubscribeIfAccepted(object obj)
    {
        var subscriber = obj as ISubscriber<T, U>;
        if (subscriber != null)
        {
            this.RemoveSubscriber(subscriber);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Add function to EventHandler
    /// </summary>
    /// <param name="theObj"></param>
    public void AddSubscriber(ISubscriber<T, U> theObj)
    {
        // This is delegate combination: adding the same subscriber twice makes it receive every
        // event twice, and one RemoveSubscriber call removes one of the copies.
        EventUpdated += theObj.EventListener;
    }

    /// <summary>
    /// Remove function from EventHandler
    /// </summary>
    /// <param name="theObj"></param>
    public void RemoveSubscriber(ISubscriber<T, U> theObj)
    {
        EventUpdated -= theObj.EventListener;
    }
    /// <summary>
    /// Reload fires the reloaded event to the subscribers
    /// </summary>
    public virtual void Reload()
    {
        Log.LogTrace("{Name} reloaded", Subscription<T,U>.EntityName);
        // Reloaded is the only operation delivered with a null object.
        FireSubscriptionEvent(Operation.Reloaded, null);
    }

    /// <summary>
    /// Fire the event of an operation
    /// </summary>
    /// <param name="op"></param>
    /// <param name="obj"></param>
    /// 
    protected void FireSubscriptionEvent(Operation op, T obj)
    {
        // With no subscribers nothing happens. A null object is dropped for every operation except
        // Reloaded, so a derived listener whose cast yields null ends silently here.
        if (EventUpdated != null)
        {
            if (obj != null || op == Operation.Reloaded)
            {
                EventUpdated(op, obj, Entity<T, U>.EntityType);
            };
        };
    }

    /// <summary>
    /// Name of the published DB table
    /// </summary>
    public static string EntityName { get { return Entity<T, U>.EntityName; } }

    /// <summary>
    /// Gets an object of type T, f it is already in memory
    /// </summary>
    /// <param name="hashCode"></param>
    /// <returns></returns>
    public virtual object GetObject(int hashCode)
    {
        // The base cache holds nothing, so lookups return null.
        return null;
    }

    /// <summary>
    /// The base verification listener ignores the object; PersistentObjectCache overrides it.
    /// </summary>
    public virtual void EventListener(object obj)
    {
    }
}


/// <summary>
/// Subscription with existing PBX object
/// </summary>
/// <typeparam name="T"></typeparam>
internal class PersistentObjectCache<T,U> : Subscription<T, U>
    where T : class, IOMSnapshot
    where U : Entity<T, U>, new()
{
    private static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.PersistentObjectCache");

    /// <summary>
    /// Fill the cache
    /// </summary>
    /// <returns></returns>
    public delegate T[] FillTheCache();

    /// <summary>
    /// C'tor
    /// </summary>
    /// <param name="fillCache"></param>
    public PersistentObjectCache(FillTheCache fillCache)
    {
        // The cache is passed to ObjectModel.AddObjectCache during construction.
        ObjectModel.AddObjectCache<T, U>(this);
    }

    /// <summary>
    /// Listener is called by object cache
    /// </summary>
    /// <param name="op"></param>
    /// <param name="obj"></param>
    public override void EventListener(Operation op, NotificationEventArgs obj)
    {
        // A ConfObject that is not a T becomes null and is dropped by FireSubscriptionEvent.
        FireSubscriptionEvent(op, obj.ConfObject as T);
    }

    /// <summary>
    /// Only this object reads the object from the cache.
    /// Will be called by PhoneSystem object dispatcher for persistent objs
    /// </summary>
    /// <param name="hashCode"></param>
    /// <returns></returns>
    public override object GetObject(int hashCode)
    {
        // The object comes from SOLLAVEX.Configuration.PhoneSystem.Root, not from any notification.
        return SOLLAVEX.Configuration.PhoneSystem.Root.GetByID<T>(hashCode);
    }

    public override void EventListener(object obj)
    {
        // Uses the object's hash code as the record ID, or 0 when obj is null, and fires Updated
        // with the object found in SOLLAVEX.Configuration.PhoneSystem.Root. Example: an obj with hash 42 fires Updated
        // with GetByID<T>(42) if that returns an object; otherwise it is logged and ignored.
        var o = SOLLAVEX.Configuration.PhoneSystem.Root.GetByID<T>(obj?.GetHashCode() ?? 0);
        if (o == null)
        {
            Log.LogTrace("Ignored verification event for inexisting object {Name}.{Value}", Subscription<T, U>.EntityName, obj?.GetHashCode() ?? 0);
            return;
        }

        FireSubscriptionEvent(Operation.Updated, o);
    }
}

/// <summary>
/// Subscription without persistent loaded memory
/// </summary>
/// <typeparam name="T"></typeparam>
internal class VirtualObjectCache<T, U> : Subscription<T, U>
        where T : class
        where U : Entity<T, U>, new()
{
    /// <summary>
    /// Delegate to populate the cache of statistical objects
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public delegate object GetObjectHandler(int id);

    /// <summary>
    /// Delegate to update the cache on an notification event
    /// <param name="op"></param>
    /// <param name="obj"></param>
    /// </summary>
    public delegate void NotificationHandler(Operation op, NotificationEventArgs obj);

    /// <summary>
    /// Delegate to reload the cache
    /// </summary>
    public delegate void ReloadCacheHandler();

    /// <summary>
    /// Null when the two-argument constructor is used, in which case GetObject falls back to the
    /// base result of null.
    /// </summary>
    readonly GetObjectHandler _getobject;

    /// <summary>
    /// Runs before subscribers on every notification.
    /// </summary>
    readonly NotificationHandler _evhandler;

    /// <summary>
    /// Runs before the Reloaded event is fired in Reload.
    /// </summary>
    readonly ReloadCacheHandler _reload;

    /// <summary>
    /// Override in called from PhoneSystem object dispatcher for virtual objects
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public override object GetObject(int id)
    {
        return (_getobject ?? base.GetObject)(id);
    }

    /// <summary>
    /// Add a handler to the database notification event
    /// </summary>
    /// <param name="evhandler"></param>
    public VirtualObjectCache(NotificationHandler evhandler, ReloadCacheHandler reload, GetObjectHandler getobject)
        : this(evhandler, reload)
    {
        // The chained constructor has already passed this cache to AddObjectCache, so _getobject
        // is set only after registration.
        this._getobject = getobject;
    }

    /// <summary>
    /// Add a handler to the database notification event
    /// </summary>
    /// <param name="evhandler"></param>
    public VirtualObjectCache(NotificationHandler evhandler, ReloadCacheHandler reload)
    {
        _evhandler = evhandler;
        _reload = reload;
        ObjectModel.AddObjectCache<T, U>(this);
    }

    /// <summary>
    /// Listener is called by object cache
    /// </summary>
    /// <param name="op"></param>
    /// <param name="obj"></param>
    /// 

    public override void EventListener(Operation op, NotificationEventArgs obj)
    {
        // The owner's handler runs before subscribers are notified. A ConfObject that is not a T
        // still reaches the handler but not the subscribers.
        _evhandler(op, obj);
        FireSubscriptionEvent(op, obj.ConfObject as T);
    }

    /// <summary>
    /// Call Reload on the cache
    /// </summary>
    public override void Reload()
    {
        // The owner's reload runs first, and only then is Reloaded sent to subscribers.
        _reload();

        base.Reload();
    }
}
