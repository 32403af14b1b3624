/*
 * Pushes raw byte notifications to a client between start and stop.
 */
namespace MyPhoneServer.Http
{
    public interface IMyPhoneAsyncHandler
    {
        void SendStart();
        void SendStop();

        bool SendNotification(byte[] message);
    }
}
