/*
 * Transport connection states numbered the same as the first three RemoteServiceStatus values,
 * without Aborted.
 */
namespace McuRouter
{
    public enum WsTransportState
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2
    }
}
