/*
 * Keeps the server's live bridge receivers in one private list, and every lookup, change and
 * fan-out goes through that list. Lookups go either by numeric ID or by bridge number. Removing a
 * bridge also tells all clients it is gone, then disconnects and disposes it. Other methods run a
 * call on every bridge in list order: resyncing chats, attaching a newly connected client, or
 * building phone books.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MyPhoneServer.Common;
using SOLLAVEX.Configuration;

namespace MyPhoneServer.Bridges;

internal class BridgeReceivers
{
    /// <summary>
    /// Matches on the line's ID, not its number; with no match, bridge is null and false is
    /// returned.
    /// </summary>
    public bool TryGetBridge(ExternalLine el, out BridgeReceiver bridge)
    {
        bridge = receivers.FirstOrDefault(x => x.ID == el.ID);
        return bridge != null;
    }

    /// <summary>
    /// Uses string.Equals, so the match is exact and case-sensitive.
    /// </summary>
    public bool Contains(string number) => receivers.Exists(x => x.BridgeNumber.Equals(number));

    public void Add(BridgeReceiver rec)
    {
        receivers.Add(rec);
        Log.LogTrace("[BR] BridgeReceiver {BridgeNumber} is added. Current number of receivers: {Count}", rec.BridgeNumber, receivers.Count);
    }

    /// <summary>
    /// Gives one phone book per bridge, built again each time the result is enumerated.
    /// </summary>
    public IEnumerable<EntityPhoneBook> GetPhoneBooksFor(int extId) => receivers.Select(x => x.GetPhoneBookFor(extId));

    public bool Remove(ExternalLine el)
    {
        var rec = GetById(el.ID);
        if (rec != null)
        {
            // The bridge leaves the list before it is notified and disposed, so the logged count
            // already excludes it.
            receivers.Remove(rec);
            rec.SendBridgeDisconnectedToAllClients();
            rec.DisconnectReceiver();
            rec.Dispose();
            Log.LogTrace("[BR] BridgeReceiver {BridgeNumber} stopped. Current number of receivers: {Count}", el.Number, receivers.Count);
            return true;
        }

        return false;
    }

    public async Task ResyncChats()
    {
        Log.LogInformation("ResyncChats() started");
        // Awaits one bridge at a time; an exception from one ends the loop for the rest.
        foreach (var b in receivers)
            await b.GetMyMessages();
    }

    public void DisconnectAll()
    {
        foreach (var b in receivers)
        {
            // Each bridge has its own try, so one failure still lets the others be told and the
            // list be cleared.
            try
            {
                b.SendBridgeDisconnectedToAllClients();
                b.DisconnectReceiver();
                b.Dispose();
            }
            catch (Exception e)
            {
                Log.LogError(e, "[BR] BridgeReceivers.DisconnectAll() thrown exception for bridge {BridgeNumber}", b.BridgeNumber);
            }

        }

        receivers.Clear();
    }

    public void ExtensionConnected(IClient client, int id)
    {
        foreach (var b in receivers)
            b.AddReceiver(client, id);
    }

    public BridgeReceiver GetByNumber(string id) => receivers.FirstOrDefault(x => x.BridgeNumber.Equals(id));
    public BridgeReceiver GetById(int id) => receivers.FirstOrDefault(x => x.ID.Equals(id));

    public IEnumerable<string> AllReceivers => receivers.Select(x => x.BridgeNumber);

    private readonly List<BridgeReceiver> receivers = [];
    private static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.BridgeReceivers");
}
