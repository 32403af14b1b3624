/*
 * Internal contract for a cache that reloads, reacts to configuration notifications, and looks up
 * objects by hash code.
 */
namespace MyPhoneServer
{
    internal interface IObjectCache
    {
        void Reload();
        void EventListener(Operation op, SOLLAVEX.Configuration.NotificationEventArgs obj);
        bool SubscribeIfAccepted(object obj);
        bool UnsusubscribeIfAccepted(object obj);
        object GetObject(int hashCode);
        void EventListener(object obj);
    }
}
