/*
 * Signals that the server is too loaded to take more clients; it carries no message or data.
 */
namespace MyPhoneServer;

using System;

/// <summary>
/// The server is overloaded by some events
///
/// In this time no more clients could be handled, do it later if the situation would become better
/// </summary>
[Serializable]
public class ServerBusyException : Exception
{
    public ServerBusyException()
    { }
}
