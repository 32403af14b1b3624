/*
 * Immutable snapshot of a configuration notification: the action paired with the entity name, the
 * configuration object and the record ID copied from the event arguments.
 */
using System;

namespace _BRIVOLIA.QueueManager
{
    public class OMNotificationRecord
    {
        public Misc.Record_Action Action { get; private set; }
        public object ConfObject { get; private set; }
        public string EntityName { get; private set; }
        public int RecID { get; private set; }

        internal OMNotificationRecord(Misc.Record_Action act, SOLLAVEX.Configuration.NotificationEventArgs args)
        {
            Action = act;
            EntityName = args.EntityName;
            ConfObject = args.ConfObject;
            RecID = args.RecID;
        }
    }
}
