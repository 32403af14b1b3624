/*
 * Receives an Operation on a T. U must be an Entity<T, U> with a parameterless constructor.
 */
using SOLLAVEX.Configuration;

namespace MyPhoneServer
{
    public interface ISubscriber<T, U> where T : class where U : Entity<T, U>, new()
    {
        void EventListener(Operation op, T obj, U name);
    }
}
