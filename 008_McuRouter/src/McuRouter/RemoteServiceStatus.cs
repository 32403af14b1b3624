/*
 * Connection states of a remote service with fixed integer values, plus an Aborted state.
 */
namespace McuRouter
{
    public enum RemoteServiceStatus
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
        Aborted= 3
    }
}
