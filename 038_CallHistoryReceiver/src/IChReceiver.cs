/*
 * Exposes only starting and stopping the call history receiver.
 */
namespace CallHistoryReceiver
{
    public interface ICHReceiver
    {
        void Start();
        void Stop();
    }
}
