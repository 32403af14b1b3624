/*
 * Relays each found contact to subscribers of one static event, and nothing is stored.
 */
using System;

namespace _BRIVOLIA.CallHistory;

public static class CrmContactForCall
{
    public static event EventHandler<CallCrmContact> OnCrmContactFound;

    public static void Add(string callid, string number, string json)
    {
        // With no subscribers, no record is built.
        OnCrmContactFound?.Invoke(null, new CallCrmContact(callid, number, json));
    }

    public record CallCrmContact(string CallHistId, string CallerNumber, string CrmContact);
}
