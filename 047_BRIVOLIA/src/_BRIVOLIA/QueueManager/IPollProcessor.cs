/*
 * Poll processing: start, stop, and add a poll request for a call, with an optional priority flag.
 */
namespace _BRIVOLIA.QueueManager
{
    public interface IPollProcessor
    {
        void Start();
        void Stop();
        PollRequest AddRequest(QCall qc, bool priority);
    }
}
