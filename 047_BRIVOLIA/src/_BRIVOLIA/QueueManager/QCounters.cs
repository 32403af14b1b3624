/*
 * Index names for queue counters and agent counters. They are grouped as instant call counts,
 * running totals and times, plus timestamps for the last agent events.
 */
namespace _BRIVOLIA.QueueManager
{
    /// <summary>
    /// The values run without gaps from CurCallsWaiting = 0 to LongestWaitingTime = 24, for 25
    /// counters. For example, TotalCallsIn is 4 and TotalCallsReachedMaxTime is 14. Inserting or
    /// reordering entries shifts every later value.
    /// </summary>
    public enum QCounters
    {
        // call instant
        CurCallsWaiting = 0,
        CurCallsPolling,
        CurCallsServicing,
        CurCallsIn,

        // call total
        TotalCallsIn,
        TotalCallsServiced,
        TotalCallsAbandoned,
        TotalCallsDroppedInWait,
        TotalCallsDroppedInPoll,
        TotalCallsEscalated,

        // Agent info totals
        TotalAgentsDialed,
        TotalAgentsRefused,
        TotalAgentCallsExpired,
        TotalAgentsCanceled,

        //Queue status info

        TotalCallsReachedMaxTime,
        TotalUserRequestedEnd,
        TotalNoAgentsEnded,
        TotalTransfersFailed,

        TotalCallbacksRequested,
        TotalCallbacksServiced,
        TotalCallbacksFailed,
        TotalWaitingTime,
        TotalServicingTime,
        LongestWaitingTime

    }
    /// <summary>
    /// The values run from 0 to LastServicedUtc = 10, for 11 counters. TotalCallsServiced is 4.
    /// </summary>
    public enum ACounters
    {
        // Agent info totals
        TotalTimesDialed = 0,
        TotalTimesRefused,
        TotalTimesCanceled,
        TotalTimesCallExpired,
        TotalCallsServiced,
        TotalCallsEscalated,
        TotalTalkTime,
        TotalLoggedInTime,

        //Misc
        LastLogInUtc,
        LastLogOutUtc,
        LastServicedUtc
    }
}
