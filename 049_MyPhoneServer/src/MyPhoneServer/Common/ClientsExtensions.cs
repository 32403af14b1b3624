/*
 * Sends one message to many clients by calling ClientManager.NotifyClientAsync for each, with the
 * same prebuilt bytes.
 */
using MyPhoneServer.Common;
using ProtoBuf;
using System.Collections.Generic;

namespace MyPhoneServer.Common;

// ReSharper disable once InconsistentNaming
internal static class ClientsExtensions
{
    public static void NotifyClientsAsync(this IEnumerable<IClient> clients, IExtensible message, byte[] bytes = null)
    {
        foreach (var client in clients)
        {
            // The result of each call is discarded, and the loop does not wait for any of them.
            ClientManager.NotifyClientAsync(client, message, bytes);
        }
    }
}
