/*
 * Counts how many notifications have been merged into one pending queue entry, keeping only the
 * latest args. Processing is due once the count drops back to zero. A monitor on the instance
 * serialises updates.
 */
using SOLLAVEX.Configuration;

namespace MyPhoneServer
{
    internal class QueueRef
    {
        internal bool verification_only;

        private int referenceCount;

        internal Operation operation => (Operation)args.Operation;

        internal NotificationEventArgs args { get; private set; }

        public QueueRef(NotificationEventArgs data)
        {
            args = data;
            referenceCount = 1;
        }

        internal void update(NotificationEventArgs data)
        {
            args = data;
            referenceCount++;
        }

        /// <summary>
        /// Each call consumes one merged notification. For example, after the constructor and two
        /// update calls the count is 3, so only the third NeedProcess returns true.
        /// </summary>
        internal bool NeedProcess()
        {
            referenceCount--;
            return referenceCount == 0;
        }

        internal bool StillNeedProcess()
        {
            return referenceCount == 0;
        }

        /// <summary>
        /// Must be paired with LeaveUpdate on the same thread, because Monitor.Exit from another
        /// thread throws.
        /// </summary>
        internal void StartUpdate()
        {
            object obj = this;
            global::System.Threading.Monitor.Enter(obj);
        }

        internal void LeaveUpdate()
        {
            object obj = this;
            global::System.Threading.Monitor.Exit(obj);
        }
    }
}
