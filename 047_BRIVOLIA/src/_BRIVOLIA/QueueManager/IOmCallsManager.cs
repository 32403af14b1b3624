/*
 * Tracks incoming calls from notifications that active connections were inserted, updated or
 * deleted, and raises OnNewCall for new calls. A call id or ticket can match several calls.
 * Statistics are stored per ticket and can be read or forgotten. Changes to statistics arrive with
 * a record action.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using _BRIVOLIA.QueueManager.Misc;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.QueueManager
{
    public interface IOmCallsManager
    {
        event Action<IncomingCall> OnNewCall;

        void Init();

        void OnDeleteConnection(ActiveConnection ac);

        void OnInsertConnection(ActiveConnection ac);

        void OnUpdateConnection(ActiveConnection ac);
        IEnumerable<IncomingCall> GetIncomingCallByCallId(int callid);

        IEnumerable<IncomingCall> GetIncomingCallByTicket(string ticketId);

        Statistics GetStoredStats(string ticket);

        void ForgetStoredStats(string ticket);

        void PrintReport();

        void SqcallbackChanged(Statistics stat, Record_Action act);

        void Remove(IncomingCall call);

        void SqcallDialogChanged(Statistics confObject, Record_Action act);
    }
}
