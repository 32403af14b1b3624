/*
 * The error handling of a reconnect attempt: the failure is logged and another reconnect is
 * scheduled after the long delay, so a mail server that is down or refuses the subscription is
 * retried without flooding it. Every exception counts as handled.
 */
using System;
using LoggerNet;

namespace Integration.Exchange.Calendar
{
    internal partial class UserFreeBusyStatusNotifier
    {
        private bool HandleException(Exception e)
        {
            Log.Error("Reconnect for anchor mailbox {0} failed: {1}", _anchorMailbox, e.Message);
            ScheduleReconnectJob(MAX_RECONNECT_TIMEOUT_SEC).Wait();
            return true;
        }
    }
}
