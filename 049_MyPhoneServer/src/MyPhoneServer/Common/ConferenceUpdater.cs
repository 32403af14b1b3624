/*
 * Keeps an in-memory map of conference states and pushes them to connected clients as protobuf
 * Conferences messages. Reload rebuilds the map from ObjectModelCache.ConferenceStorage and sends
 * every client its full view. UpdateConference then applies single changes as added, updated or
 * deleted items. NotifyExternalUpdate accepts participant lists from the web-meeting bridge.
 * FillLocalConnectionArttributes reads the map to tag call connections. Reload, UpdateConference
 * and the bridge path all lock ClientManager.clientsHashes, so map changes and the notifications
 * built from them are serialized with client list changes.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using ProtoBuf;
using SOLLAVEX.Configuration;

namespace MyPhoneServer.Common;

[SuppressMessage("ReSharper", "LocalizableElement")]
public class ConferenceUpdater
{
    private static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.ConferenceUpdater");
    /// <summary>
    /// Filled by Reload and UpdateConference under conf.GetHashCode(); other methods look entries
    /// up by a conference or state ID.
    /// </summary>
    private readonly Dictionary<int, ConferenceState> conferences = new();

    /// <summary>
    /// Builds one FullUpdate message for a client; states whose own GetFullState returns null for
    /// this client are left out.
    /// </summary>
    public Conferences GetFullState(int clientId)
    {
        Conferences full = new Conferences {Action = ActionType.FullUpdate};
        foreach (KeyValuePair<int, ConferenceState> pair in conferences)
        {
            ConferenceState state = pair.Value.GetFullState(clientId);
            if (state != null) full.Items.Add(state);
        }

        return full;
    }

    /// <summary>
    /// An unknown or null Id gives InvalidValue before the client is checked. A known Id from any
    /// client that is not WmBridge, including one with no session, gives NoPermission.
    /// </summary>
    public IExtensible NotifyExternalUpdate(ConferenceState update, IClient client)
    {
        if (update.Id != null && conferences.TryGetValue(update.Id.Value, out ConferenceState current))
        {
            if (client.Session?.ClientType == ClientTypes.WmBridge)
            {
                Conferences notify = new Conferences {Action = ActionType.Updated};
                notify.Items.Add(update);
                lock (ClientManager.clientsHashes)
                {
                    // Only the web-meeting participant list is copied into the stored state, but
                    // the whole incoming update is forwarded to that conference's distribution
                    // list.
                    current.webMeetingParticipants = update.webMeetingParticipants;
                    ClientManager.NotifyClients(current.distributionList, notify);
                }

                return Acknowledges.Success();
            }
            return Acknowledges.NoPermission();
        }

        return Acknowledges.InvalidValue(nameof(ConferenceState.Id), "ConferenceState not found");
    }

    /// <summary>
    /// Sends only the conference Id and the new ScheduleID. Nothing is sent when the conference is
    /// missing from storage or from the map.
    /// </summary>
    internal void NotifyScheduleUpdate(Statistics schedule)
    {
        Statistics fullConference = ObjectModelCache.ConferenceStorage.GetConference(schedule.GetName());
        if (fullConference != null && conferences.TryGetValue(fullConference.ID, out ConferenceState confState))
        {
            Conferences notify = new Conferences {Action = ActionType.Updated};
            notify.Items.Add(new ConferenceState
            {
                Action = ActionType.Updated,
                Id = fullConference.ID,
                ScheduleID = schedule.ID
            });
            ClientManager.NotifyClients(confState.distributionList, notify);
        }
    }

    internal void FillLocalConnectionArttributes(LocalConnection theConnection, int ConferenceStateID)
    {
        // The ID and NotAConference are set first, so an ID of 0 or an ID missing from the map
        // leaves the connection marked as no conference.
        theConnection.ConferenceStateID = ConferenceStateID;
        theConnection.ConferenceType = LocalConnectionConferenceType.LCCT_NotAConference;


        if (theConnection.ConferenceStateID == 0)
            return;

        if (
            conferences.TryGetValue(
                ConferenceStateID,
                out ConferenceState confState
            )
        )
        {
            // Picks the type in priority order: IsScheduled true gives Scheduled, then a PinCode
            // starting with '*' gives PAPIConference, otherwise Conference. For example,
            // IsScheduled null and PinCode "*12" gives PAPIConference, so OwnedBy is copied and
            // ConferenceName is not set.
            if (
                ((theConnection.ConferenceType = confState.IsScheduled != null && confState.IsScheduled.Value
                    ? LocalConnectionConferenceType.LCCT_Scheduled
                    : confState.PinCode != null && confState.PinCode.StartsWith('*')
                        ? LocalConnectionConferenceType.LCCT_PAPIConference
                        : LocalConnectionConferenceType.LCCT_Conference)) != null
                && theConnection.ConferenceType.Value is LocalConnectionConferenceType.LCCT_Conference or
                    LocalConnectionConferenceType.LCCT_PAPIConference)
            {
                theConnection.ConferenceOwner = confState.OwnedBy;
                return;
            }
            else if (theConnection.ConferenceType != LocalConnectionConferenceType.LCCT_Scheduled)
                return;

            // Only scheduled conferences reach this line, so only they get a name.
            theConnection.ConferenceName = confState.Name;
        }

    }

    public void Reload()
    {
        try
        {
            lock (ClientManager.clientsHashes)
            {
                // Any exception is logged and swallowed, so the map can be left partly rebuilt.
                conferences.Clear();

                foreach (Statistics conf in ObjectModelCache.ConferenceStorage.GetAllConferences())
                {
                    if (conf != null)
                    {
                        ConferenceState state = new ConferenceState(conf);
                        conferences[conf.GetHashCode()] = state;
                    }
                }
            }

            // Each key in clientsHashes is treated as a client ID and gets its own full state.
            lock (ClientManager.clientsHashes)
            {
                foreach (KeyValuePair<int, List<IClient>> kvp in ClientManager.clientsHashes)
                {
                    Conferences full = GetFullState(kvp.Key);
                    ClientManager.NotifyClient(kvp.Key, full);
                }
            }
        }
        catch (Exception e)
        {
            Log.LogError(e, "Cannot reload conferences states");
        }
    }

    public void UpdateConference(Operation op, Statistics conf)
    {
        lock (ClientManager.clientsHashes)
        {
            // If the conference is unknown and the operation is Deleted, nothing is done.
            if (!conferences.TryGetValue(conf.GetHashCode(), out ConferenceState state))
            {
                if (op!= Operation.Deleted)
                {
                    state = new ConferenceState(conf);
                    conferences[conf.GetHashCode()] = state;

                    Conferences notify = new Conferences {Action = ActionType.Updated};
                    notify.Items.Add(state);
                    // Serialized once here and passed along with the message object.
                    byte[] serialized = ClientManager.serializer.Serialize(notify);
                    ClientManager.NotifyClients(state.distributionList, notify, serialized);
                }
            }
            else
            {
                if (op == Operation.Deleted)
                {
                    Conferences notify = new Conferences {Action = ActionType.Updated};
                    notify.Items.Add(new ConferenceState
                    {
                        Action = ActionType.Deleted,
                        Id = state.Id
                    });
                    byte[] serialized = ClientManager.serializer.Serialize(notify);
                    ClientManager.NotifyClients(state.distributionList, notify, serialized);
                    // The delete notice goes out before removal, using the stored state's
                    // distribution list.
                    if (state.Id != null) conferences.Remove(state.Id.Value);
                }
                else
                {
                    // Update returns a partial state, or null, for clients who only see
                    // participant changes. It also returns the sets of clients who now get the
                    // full state and clients who no longer do.
                    ConferenceState uk = state.Update(conf, out HashSet<int> fulls, out HashSet<int> noMoreFulls, out HashSet<int> withParticipantsChanges);
                    // Clients who lose the full view get a Deleted item for this conference before
                    // the other updates are sent.
                    if (noMoreFulls != null)
                    {
                        Conferences notify = new Conferences {Action = ActionType.Updated};
                        notify.Items.Add(new ConferenceState
                        {
                            Action = ActionType.Deleted,
                            Id = state.Id
                        });
                        ClientManager.NotifyClients(noMoreFulls, notify);
                    }
                    
                    if (uk != null)
                    {
                        Conferences notify = new Conferences {Action = ActionType.Updated};
                        notify.Items.Add(uk);
                        byte[] serialized = ClientManager.serializer.Serialize(notify);
                        ClientManager.NotifyClients(withParticipantsChanges, notify, serialized);
                    }

                    if (fulls != null)
                    {
                        Conferences notify = new Conferences {Action = ActionType.Updated};
                        notify.Items.Add(state);
                        ClientManager.NotifyClients(fulls, notify);
                    }
                }
            }
        }
    }
}
