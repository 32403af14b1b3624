/*
 * States of a queued call, with values 0 to 10 in the order listed.
 */
namespace _BRIVOLIA.QueueManager
{
    public enum QCallState
    {
        Init,
        WaitingInQueue,
        WaitingInPoll,
        WaitingCallback,
        TransferringToNoAnswer,
        ConnectingToAgent,
        ConnectedToAgent,
        FinishedOK,
        Abandoned,
        Serviced,
        PluginHandlesIt
    }
}
