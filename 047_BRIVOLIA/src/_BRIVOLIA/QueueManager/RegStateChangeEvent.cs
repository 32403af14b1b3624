/*
 * Carries a DN id and whether that DN is now registered.
 */
namespace _BRIVOLIA.QueueManager
{
    internal struct RegStateChangeEvent
    {
        public int DN_id;
        public bool IsRegistered;
    }
}
