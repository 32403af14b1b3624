/*
 * Maintains one live link from this server to a remote phone server and pushes the remote
 * directory and chat traffic to a chosen set of local users. The constructor reads the line
 * settings and starts a background login loop that retries with a delay growing by 10 seconds up
 * to 90. Once logged in, server events build a full or incremental directory snapshot (lastUpdate)
 * and a phone book derived from it, and both reach only the local user ids in allowedIds; chat
 * events go to the chat managers. Update re-reads the settings and either forces a reconnect when
 * address or credentials changed, or only adjusts name, prefix and audience. groupsSync guards the
 * snapshot, reconnectSync guards swapping the channel, and usingResource lets only one reconnect
 * task run at a time.
 */
#nullable enable

using MyPhone.Notifications;
using LoggerNet;
using MyPhoneServer.Common;
using Microsoft.Extensions.Logging;
using MyPhoneClientChannelNet.Interfaces;
using ProtoBuf;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using GenericUtilsNet;
using System.Collections.Generic;
using ExtensionUtils;
using System.Security.Cryptography;

namespace MyPhoneServer.Bridges;

internal class BridgeReceiver : IDisposable
{
    private static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.BridgeReceiver");
    /// <summary>
    /// Upper bound in seconds for reconnectDelay. Each failed login adds 10 while the delay is
    /// below 90, so waits go 0, 10, 20 … 80, 90 and then stay at 90.
    /// </summary>
    const int MaxReconnectDelay = 90;
    private IClientChannel? channel;
    /// <summary>
    /// Local user ids that may see this bridge; it is replaced as a whole in Update and read by
    /// every notify path.
    /// </summary>
    private HashSet<int> allowedIds = new();
    string channelUri = "";
    string AuthId = "";
    string Password = "";
    /// <summary>
    /// Cleared only by DisconnectReceiver; once false, Update returns at once and neither the
    /// reconnect loop nor the Disconnected handler reconnects again.
    /// </summary>
    private bool stillAlive = true;
    private readonly object groupsSync = new ();
    /// <summary>
    /// last update from remote PBX
    /// </summary>
    private Groups? lastUpdate;
    /// <summary>
    /// Flat view of the members of lastUpdate keyed by member id. It is rebuilt on each full update
    /// and patched on incremental ones, and GetPhoneBookFor hands out this instance as is.
    /// </summary>
    private EntityPhoneBook _phoneBook = new();
    /// <summary>
    /// Flag that holds 0 or 1 and is set with Interlocked.Exchange; whoever swaps it from 0 to 1
    /// owns the reconnect work and must set it back to 0, and everyone else skips.
    /// </summary>
    private int usingResource;

    private void ClearPhoneBook()
    {
        _phoneBook = new EntityPhoneBook();
    }

    /// <summary>
    /// Rebuilds the whole phone book from the stored snapshot so every contact picks up the current
    /// Prefix; the caller in Update already holds groupsSync, and since Monitor locks are reentrant
    /// the nested lock proceeds.
    /// </summary>
    private void ChangePrefix()
    {
        lock (groupsSync)
            InitPhoneBook(lastUpdate);
    }

    /// <summary>
    /// Gathers the members of all groups into one dictionary keyed by id, so a member listed in two
    /// groups yields one contact (the last one seen wins) and members with no id are dropped. Null
    /// input leaves the existing book untouched.
    /// </summary>
    private void InitPhoneBook(Groups? fullstate)
    {
        if (fullstate == null)
            return;

        var members = new Dictionary<int, MyPhone.Notifications.GroupMember>();
        foreach (var x in fullstate.Items.SelectMany(g => g.Members.Items))
        {
            if (x.Id != null)
                members[x.Id.Value] = x;
        }

        _phoneBook = new EntityPhoneBook(members
            .Select(x=>new Contact(x.Value, Prefix, GatewayName, BridgeNumber))
            .ToDictionary(x=>x.Id ?? default));
    }

    /// <summary>
    /// updated maps a member id to the id of the group carrying its changes, and each pair is read
    /// back from the merged snapshot to replace the contact. A deleted id is removed only when no
    /// group still lists it, so a member taken out of group 2 but still in group 5 stays in the
    /// book.
    /// </summary>
    private void UpdatePhoneBook(Groups fullstate, Dictionary<int, int> updated, HashSet<int>deleted)
    {
        foreach (var entity in updated
                     .Select(x => fullstate.TheList[x.Value]
                     .Members.TheList[x.Key]))
        {
            if (entity.Id != null)
                _phoneBook.Update(entity.Id.Value, new Contact(entity, Prefix, GatewayName, BridgeNumber));
        }
        foreach (var id in deleted)
        {
            if (!fullstate.Items.Any(x => x.Members.TheList.ContainsKey(id)))
                _phoneBook.Delete(id);
        }
    }
        
    /// <summary>
    /// A null extId skips the permission check and gets the book; a non-null id that is not in
    /// allowedIds gets null.
    /// </summary>
    public EntityPhoneBook? GetPhoneBookFor( int? extId = null )
    {
        if (extId != null && !allowedIds.Contains(extId.Value))
            return null;
        return _phoneBook;
    }



    public string GatewayName { get; private set; }

    public string BridgeNumber { get; private set; }
    public int ID { get; private set; }

    public bool IsConnected => channel?.IsConnected ?? false;

    public string? SessionId => channel?.SessionId;
        
    public string CurrentMyphoneAddress => channelUri;

    /// <summary>
    /// Requires both a live connection and a completed login.
    /// </summary>
    public bool IsAuthenticated => IsConnected && (channel?.IsAuthenticated ?? false);

    /// <summary>
    /// Clears stillAlive before closing the channel, so Update, the reconnect loop and the
    /// Disconnected handler all stop reconnecting.
    /// </summary>
    public void DisconnectReceiver()
    {
        stillAlive = false;
        DisposeReceiver();
    }

    private readonly object reconnectSync = new();

    /// <summary>
    /// Unhooks all handlers before logging out, so the logout no longer reaches
    /// Channel_Disconnected or Channel_ServerEvent. It then blocks until logout finishes and drops
    /// the channel. With no channel it does nothing.
    /// </summary>
    private void DisposeReceiver()
    {
        lock(reconnectSync)
        {
            if (channel != null)
            {
                channel.Error -= Channel_Error;
                channel.Connected -= Channel_Connected;
                channel.Disconnected -= Channel_Disconnected;
                channel.ServerEvent -= Channel_ServerEvent;
                channel.LogoutAsync().Wait();
                ((IDisposable)channel).Dispose();
                channel = null;
            }
        }
    }
        
    public void SendBridgeDisconnectedToAllClients()
    {
        SendBridgeDisconnectedTo(allowedIds.ToArray());
    }

    /// <summary>
    /// Same as SendBridgeDisconnectedToAllClients, but holds the ClientManager.clientsHashes lock
    /// while notifying.
    /// </summary>
    public void SendBridgeDisconnectedToAllClientsSync()
    {
        lock (ClientManager.clientsHashes)
            SendBridgeDisconnectedTo(allowedIds.ToArray());
    }

    /// <summary>
    /// Hides the bridge from the given users by sending a FullUpdate with IsConnected and IsAllowed
    /// set to false. A null or empty list sends nothing.
    /// </summary>
    private void SendBridgeDisconnectedTo(int[] hashUsers)
    {
        if (hashUsers == null || hashUsers.Length == 0)
            return;

        Log.LogTrace("[BR] BridgeReceiver {BridgeNumber}. {Count} clients will be notified about this bridge has been disconnected", 
            BridgeNumber, hashUsers.Length);

        var data = new Groups
        {
            RemotePbx = GatewayName,
            BridgeNumber = BridgeNumber,
            FromLocalPbx = false,
            Action = ActionType.FullUpdate,
            IsConnected = false,
            IsAllowed = false
        };
        ClientManager.NotifyClients(hashUsers, data);
    }

    private static string GetUri(ExternalLine el )
    {
        string url = el.GetPropertyValue("REMOTEPBX_URI");
        if (!string.IsNullOrWhiteSpace(url))
            return url;
        string ip = el.GetPropertyValue("REMOTEPBX_IP");
        url = $"http://{ip}";
        string port = el.GetPropertyValue("REMOTEPBX_PORT");
        if (!string.IsNullOrWhiteSpace(port))
            url += $":{port}";
        url += "/MyPhone/MPWebService.asmx";
        return url;
    }

    private static string GetAuthId(ExternalLine el)
    {
        return el.Number;
    }

    private static string GetPassword(ExternalLine el)
    {
        return el.AuthPassword;
    }

    public string? Prefix { get; private set; }

    /// <summary>
    /// Applies a changed line configuration. An empty REMOTEPBX_USERS hides the bridge and clears
    /// the snapshot, book, audience and credentials, so the next non-empty update always counts as
    /// changed. A new address, login number or password triggers a reconnect; anything else only
    /// refreshes name, prefix and audience.
    /// </summary>
    public void Update(ExternalLine el)
    {
        if (!stillAlive)
            return;

        BridgeNumber = el.Number;
        GatewayName = el.Gateway.Name;
        Prefix = el.GetPropertyValue("REMOTEPBX_PREFIX") ?? "";
        Log.LogDebug("[BR] BridgeReceiver {BridgeNumber}. ExternalLine update is received", BridgeNumber);

        string users = el.GetPropertyValue("REMOTEPBX_USERS");
        if (string.IsNullOrWhiteSpace(users))
        {
            //we should hide this bridge for all users
            SendBridgeDisconnectedToAllClients();
            lock (groupsSync)
                lastUpdate = null;

            ClearPhoneBook();

            AuthId = "";
            Password = "";
            channelUri = "";
            allowedIds.Clear();
            return;
        }

        var newUri = GetUri(el);
        string newAuthId = GetAuthId(el);
        var pwd = GetPassword(el);

        HashSet<int> newIds;
        try
        {
            // If any entry fails to parse, the whole new list is empty, which then hides the
            // bridge from every previous user.
            newIds = new(users.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse));
        }
        catch (Exception ex)
        {
            newIds = new HashSet<int>();
            Log.LogError(ex, "[BR] BridgeReceiver {BridgeNumber}. Failed to parse REMOTEPBX_USERS", BridgeNumber);
        }

        if (!newUri.Equals(channelUri) ||
            AuthId != newAuthId ||
            Password != pwd)
        {
            AuthId = newAuthId;
            Password = pwd;
            channelUri = newUri;
            // The user list is replaced here as well, and users no longer listed are told the
            // bridge is gone; the new link's full update goes to the new list.
            SendBridgeDisconnectedTo(allowedIds.Except(newIds).ToArray());
            lock (groupsSync)
                allowedIds = newIds;

            // The reconnect runs off the caller's thread, and reconnectDelay is reset first so the
            // first login attempt does not wait.
            Task.Run(() =>
            {
                reconnectDelay = 0;

                try
                {
                    // Claiming usingResource keeps this teardown from overlapping a running
                    // ReconnectMethod; if a reconnect loop already holds the flag, this whole
                    // block is skipped.
                    if (Interlocked.Exchange(ref usingResource, 1) == 0)
                    {
                        // Only an authenticated channel is torn down here: users are told the
                        // bridge is gone and the old snapshot is dropped, since the new link will
                        // send a fresh full update.
                        if (channel?.IsAuthenticated ?? false)
                        {
                            Log.LogDebug("[BR] BridgeReceiver {BridgeNumber}: reconnection is required", BridgeNumber);
                            SendBridgeDisconnectedToAllClientsSync();

                            DisposeReceiver();
                            lock (groupsSync)
                                lastUpdate = null;
                        }
                        // The flag must be released before Connect, because ReconnectMethod claims
                        // the same flag and would otherwise log that it is already running and
                        // exit.
                        Interlocked.Exchange(ref usingResource, 0);

                        Connect();
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError(ex, "BridgeReceiver reconnection");
                }
            });
        }
        else
        {
            Log.LogDebug("[BR] BridgeReceiver {BridgeNumber}: reconnection is NOT required", BridgeNumber);
            // Set when the name or prefix changed, so the stored snapshot is resent to every
            // allowed user and not only to newly added ones.
            bool fNameChanged = false;
            lock (groupsSync)
            {
                if (lastUpdate != null)
                {
                    if (lastUpdate.RemotePbx != GatewayName)
                    {
                        Log.LogDebug("[BR] BridgeReceiver {BridgeNumber}: bridge name was changed", BridgeNumber);
                        fNameChanged = true;
                        lastUpdate.RemotePbx = GatewayName;
                    }

                    if (lastUpdate.Prefix != Prefix)
                    {
                        Log.LogDebug("[BR] BridgeReceiver {BridgeNumber}: bridge prefix was changed", BridgeNumber);
                        fNameChanged = true;
                        lastUpdate.Prefix = Prefix;
                        ChangePrefix();
                    }
                }
            }

            var oldIds = allowedIds ?? [];

            //we should hide this bridge for removed users
            SendBridgeDisconnectedTo(oldIds.Except(newIds).ToArray());

            //if users are not changed and bridge params as well - there is nothing to update
            //just pass the status report to this users
            lock (groupsSync)
            {
                // Example: old ids {1,2,3} and new {2,3,4} hide the bridge from 1 and send the
                // snapshot to 4 only, or to 2, 3 and 4 when the name or prefix changed.
                if (lastUpdate != null)
                    ClientManager.NotifyClients(fNameChanged ? newIds : newIds.Except(oldIds), lastUpdate);
                allowedIds = newIds;
            }
        }
    }


    /// <summary>
    /// The timer is created with no due time, so it fires only when NotifyServer schedules it. If
    /// REMOTEPBX_USERS fails to parse, the audience stays empty but the link still connects.
    /// Connect starts in the background and the constructor returns at once.
    /// </summary>
    public BridgeReceiver(ExternalLine line)
    {
        _tmSendMessages = new Timer(SendMyMessages);

        ID = line.ID;
        BridgeNumber = line.Number;
        GatewayName = line.Gateway.Name;
        Prefix = line.GetPropertyValue("REMOTEPBX_PREFIX") ?? "";

        string users = line.GetPropertyValue("REMOTEPBX_USERS");
        if (!string.IsNullOrWhiteSpace(users))
        {
            Log.LogTrace("[BR] new BridgeReceiver {BridgeNumber} is created", BridgeNumber);
            try
            {
                allowedIds = new(users.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => int.Parse(x)));
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "[BR] BridgeReceiver {BridgeNumber}. cannot create allowedIds", BridgeNumber);
                allowedIds = new HashSet<int>();
            }
        }

        channelUri = GetUri(line);

        AuthId = GetAuthId(line);
        Password = GetPassword(line);
        Connect();
    }

    /// <summary>
    /// Does nothing when already logged in; otherwise it starts ReconnectMethod on the thread pool,
    /// and that method refuses to run twice.
    /// </summary>
    void Connect()
    {
        if (channel?.IsAuthenticated ?? false)
            return;
        Task.Run(ReconnectMethod);
    }

    /// <summary>
    /// Seconds to wait before the next login attempt. Failed logins and login errors raise it;
    /// Channel_Connected and reconnects triggered by Update reset it to 0.
    /// </summary>
    int reconnectDelay;
    readonly Timer _tmSendMessages;

    /// <summary>
    /// Loops while the bridge is alive: it waits reconnectDelay seconds, exits if stopped or
    /// already authenticated, and otherwise tries SyncConnect. Each failure lengthens the wait. An
    /// exception ends the loop without another try, and the finally block frees usingResource on
    /// every exit.
    /// </summary>
    private async Task ReconnectMethod()
    {
        Log.LogTrace("[BR] BridgeReceiver {BridgeNumber}. ReconnectMethod started", BridgeNumber);

        if (Interlocked.Exchange(ref usingResource, 1) == 0)
        {
            try
            {
                while (stillAlive)
                {
                    if (reconnectDelay != 0)
                        Log.LogTrace("[BR] BridgeReceiver {BridgeNumber} will try to reconnect in {Delay} seconds.", BridgeNumber, reconnectDelay);

                    await Task.Delay(reconnectDelay*1000);
                    if (!stillAlive)
                    {
                        Log.LogTrace("[BR] BridgeReceiver {BridgeNumber}. Dispose is called - stop reconnection thread", BridgeNumber);
                        return;
                    }

                    if (channel?.IsAuthenticated ?? false)
                    {
                        Log.LogTrace("[BR] BridgeReceiver {BridgeNumber} already connected - stop reconnection task", BridgeNumber);
                        return;
                    }

                    if (await SyncConnect())
                    {
                        Log.LogTrace("[BR] BridgeReceiver {BridgeNumber}. Connected - stop reconnection thread", BridgeNumber);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "[BR] BridgeReceiver {BridgeNumber}. ReconnectMethod thread got an exception", BridgeNumber);
            }
            finally
            {
                Interlocked.Exchange(ref usingResource, 0);
            }
        }
        else
        {
            Log.LogDebug("[BR] BridgeReceiver {BridgeNumber}. Reconnection task is working already", BridgeNumber);
        }
    }

    /// <summary>
    /// Each attempt builds a new channel and wires its handlers under reconnectSync, the same lock
    /// DisposeReceiver takes. Login exceptions are logged and count as a failure. Success is judged
    /// by IsAuthenticated, not by the login reply.
    /// </summary>
    private async Task<bool> SyncConnect()
    {
        Log.LogInformation("[BR] BridgeReceiver {BridgeNumber} trying to connect to {Url}", BridgeNumber, channelUri);
        lock (reconnectSync)
        {
            DisposeReceiver();
            channel = ClientChannelFactory.CreateChannel(
                InjectionVariables.LoggerFactory.CreateLogger("BR"),
                new Uri(channelUri), 
                StaticVersion.UserAgent,
                PhonesystemExtensions.GetCertificateRevocationEnabled(PhoneSystem.Root));
            channel.MinimalProtocolVersion =
                new Version("3.1");
            channel.ClientVersion = StaticVersion.FileVersion.ToString();
            channel.ClientInfo = $"brivoliaBridgeReceiver({BridgeNumber}) ver.{channel.ClientVersion}";

            channel.Connected += Channel_Connected;
            channel.Disconnected += Channel_Disconnected;
            channel.ServerEvent += Channel_ServerEvent;
            channel.Error += Channel_Error;
        }

        IExtensible? exlogin = null;
        try
        {
            exlogin = await channel.LoginAsync(AuthId, Password);
        }
        catch (Exception ex)
        {
            Log.LogWarning("[BR] BridgeReceiver {BridgeNumber} cannot login: {Exception}", BridgeNumber, ex);
        }
        // channel is read with ?. because DisposeReceiver may have cleared it while the login was
        // awaited, and that counts as a failure.
        if (channel?.IsAuthenticated != true)
        {
            // A LoginInfo reply carries the reason the remote side refused the login.
            if (exlogin is LoginInfo login)
                Log.LogError("[BR] BridgeReceiver {BridgeNumber} cannot login to {Url}. Error: {Message}", 
                    BridgeNumber, channelUri, login.ValidationMessage);

            if (reconnectDelay < MaxReconnectDelay)
                reconnectDelay += 10;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Errors tied to a Login request also lengthen the reconnect wait, with the same 90-second
    /// cap; other errors are only logged.
    /// </summary>
    private void Channel_Error(object sender, ChannelErrorArgs args)
    {
        if (args.Request is MyPhone.Notifications.Login)
        {
            if (reconnectDelay < MaxReconnectDelay)
                reconnectDelay += 10;

            Log.LogError("[BR] BridgeReceiver {BridgeNumber}. Cannot login to remote PBX due exception: {ErrorMessage}",
                BridgeNumber, args.Message);
            return;
        }
        Log.LogError("[BR] BridgeReceiver {BridgeNumber}. Error occured in channel with remote PBX: {ErrorMessage}",
            BridgeNumber, args.Message);
    }

    private void AdjustProfPictures(Groups grps)
    {
        var ub = new UriBuilder(channelUri);
        grps.Items.ForEach(x => x.Members?.Items.ForEach(m =>
        {
            if (!string.IsNullOrEmpty(m.ContactImage))
            {
                ub.Path = m.ContactImage;
                m.ContactImage = ub.Uri.ToString();
            }
        }));
    }

    /// <summary>
    /// Groups messages update the directory. Every other message is chat traffic, handled only when
    /// chat is enabled locally. Chat handlers are awaited with Wait, so this event thread blocks
    /// until each one finishes, and exceptions are logged and never reach the channel.
    /// </summary>
    private void Channel_ServerEvent(object sender, IExtensible message)
    {
        Log.LogDebug("[BR] BridgeReceiver {BridgeNumber} received message {Message}", BridgeNumber, message);
        try
        {
            if (message is Groups groups)
            {
                // First pass sorts member ids. Members of a deleted group are looked up in the old
                // snapshot and go to deleted, as does a member marked Deleted. A member with any
                // contact field set goes to updated with its group id, and one carrying only an id
                // counts as inserted.
                HashSet<int> deleted = new();
                Dictionary<int, int> updated = new();
                HashSet<int> inserted = new();
                foreach (var g in groups.Items)
                {
                    if (g.Action == ActionType.Deleted)
                    {
                        if (lastUpdate != null)
                        {
                            var lastGroup = lastUpdate.TheList[g.Id.GetValueOrDefault()];
                            deleted.UnionWith(lastGroup.Members.Items.Select(x => x.Id.GetValueOrDefault()));
                        }
                    }
                    else if (g.Action is ActionType.FullUpdate or ActionType.Updated)
                    {
                        foreach (var m in g.Members.Items)
                        {
                            if (m.Id != null)
                            {
                                if (m.Action == ActionType.Deleted)
                                    deleted.Add(m.Id.Value);
                                else if (m.FirstName != null || m.LastName != null || m.ContactImage != null ||
                                         m.EmailAddress != null ||
                                         m.ExtensionNumber != null || m.MobileNumber != null)
                                    updated[m.Id.Value] = g.Id.GetValueOrDefault();
                                else
                                    inserted.Add(m.Id.Value);
                            }
                        }
                    }
                }

                //first filter - we shouldn't care about tne members that will be added again:
                deleted.ExceptWith(inserted);
                //second filter - we shouldn't care about the members whose groups are changed:
                deleted.ExceptWith(updated.Keys);

                // After the two filters, a member removed from group 1 and re-listed bare in group
                // 4 sits only in inserted, so it is not dropped from the phone book.
                int[] hashUsers;
                lock (groupsSync)
                {
                    // A full update replaces the snapshot. A fresh Groups is filled via
                    // CompareAndUpdate and stamped with the local name, number, prefix and
                    // connected flag, on both the stored copy and the outgoing message, and then
                    // the phone book is rebuilt.
                    if (groups.Action == ActionType.FullUpdate)
                    {
                        AdjustProfPictures(groups);

                        lastUpdate = new Groups {Action = ActionType.FullUpdate };
                        groups.CompareAndUpdate(lastUpdate);
                        lastUpdate.RemotePbx = groups.RemotePbx = GatewayName;
                        lastUpdate.BridgeNumber = groups.BridgeNumber = BridgeNumber;
                        lastUpdate.FromLocalPbx = groups.FromLocalPbx = false;
                        lastUpdate.IsConnected = groups.IsConnected = true;
                        lastUpdate.Prefix = groups.Prefix = Prefix;
                        lastUpdate.IsAllowed = groups.IsAllowed;

                        InitPhoneBook(lastUpdate);


                        Log.LogTrace("Initial presence information has been received from '{GatewayName}({BridgeNumber})'\n: {Data}",
                            GatewayName, BridgeNumber, lastUpdate);
                    }
                    else if (lastUpdate != null)
                    {
                        // Incremental updates are merged into the stored snapshot before the phone
                        // book is patched, because UpdatePhoneBook reads group and member entries
                        // from the merged state.
                        AdjustProfPictures(groups);

                        groups.RemotePbx = GatewayName;
                        groups.BridgeNumber = BridgeNumber;
                        groups.FromLocalPbx = false;
                        groups.IsConnected = true;
                        groups.Prefix = Prefix;

                        lastUpdate.Merge(groups);

                        UpdatePhoneBook(lastUpdate, updated, deleted);
                    }
                    else
                    {
                        // An incremental update that arrives before any full one is dropped and
                        // sent to nobody.
                        Log.LogError("Invalid state of presence channel is detected on the link with '{GatewayName}({BridgeNumber})'. " +
                                     "Complete presence information was not received prior the incremental update.",
                            GatewayName, BridgeNumber);
                        return;
                    }

                    // Recipients are copied under the lock, and the notification happens outside
                    // it.
                    hashUsers = allowedIds.ToArray();
                }
                // Clients receive the incoming message, which for incremental updates is only the
                // delta, not the whole snapshot.
                ClientManager.NotifyClientsSync(hashUsers, groups);

                Log.LogDebug("channel_ServerEvent finished");
                return;
            }

            if (ClientManager.ChatAllowed)
            {
                if (message is ResponseMyMessages mm)
                {
                    // An empty message batch leads to a fresh pull through GetMyMessages instead
                    // of parsing.
                    if (mm.Messages.Count == 0)
                        GetMyMessages().Wait();
                    else
                        ParseMyMessages(mm).Wait();
                }
                else if (message is NotificationChatFileProgress pr)
                {
                    ChatFilesManager.DataFromBridge(BridgeNumber, pr);
                }
                else if (message is ChatTyping tp)
                {
                    ChatManager.ProcessChatTypingFromBridge(BridgeNumber, tp).Wait();
                }
                else if (message is RequestSetChatReceived)
                {
                    Log.LogWarning("got RequestSetChatReceived not processed!");
                }
                else if (message is ResponseConversationInfo sc)
                {
                    ChatManager.SyncConversationInfo(sc.Conversation, BridgeNumber).Wait();
                }
                else if (message is NotificationChatMessageStatus st)
                {
                    ChatManager.ProcessMessageStatusFromBridge(st).Wait();
                }
                else if (message is ResponseMyChatParties pr1)
                {
                    ChatManager.ParseBridgeParties(BridgeNumber, pr1).Wait();
                }
                else if (message is NotificationChatTransferred)
                {
                    GetMyMessages().Wait();
                }
                else if (message is NotificationChatMessageChanged chg)
                {
                    ChatMessageNotifications.SyncMessageUpdated(chg).Wait();
                }
            }

            Log.LogDebug("channel_ServerEvent finished");
        }
        catch (Exception ex)
        {
            Log.LogException(ex);
        }
    }

    /// <summary>
    /// Drops the snapshot, hides the bridge from all allowed users, tears down the channel and,
    /// unless DisconnectReceiver was called, starts a reconnect. The delay is not reset here, so
    /// the first retry waits whatever earlier failures left in reconnectDelay.
    /// </summary>
    private void Channel_Disconnected(object? sender, EventArgs e)
    {
        Log.LogWarning("[BR] BridgeReceiver {BridgeNumber} has been disconnected", BridgeNumber);

        lock (groupsSync)
            lastUpdate = null;

        SendBridgeDisconnectedToAllClientsSync();

        DisposeReceiver();
        Log.LogDebug("channel_Disconnected. stillAlive={IsAlive}", stillAlive);
        if (stillAlive)
            Connect();
    }

    /// <summary>
    /// Marks a kept snapshot as connected, starts a message pull in the background when chat is
    /// enabled, and resets the delay so later failures count up from 0 again.
    /// </summary>
    private void Channel_Connected(object? sender, EventArgs e)
    {
        Log.LogInformation("[BR] BridgeReceiver {BridgeNumber} has been connected", BridgeNumber);
        lock (groupsSync)
        {
            if (lastUpdate != null)
                lastUpdate.IsConnected = true;
        }

        if (ClientManager.ChatAllowed)
            Task.Run(GetMyMessages);

        reconnectDelay = 0;
    }

    /// <summary>
    /// Asks for new messages only. If the reply is a party list, the parties are processed first
    /// and the request is repeated to get the messages. If the reply is a message batch, the
    /// conversations those messages belong to are loaded before the batch is synced. Without a
    /// login it returns early, and failures are logged, not thrown.
    /// </summary>
    internal async Task GetMyMessages()
    {
        Log.LogDebug("BridgeReceiver {BridgeNumber}. GetMyMessages() started", BridgeNumber);

        try
        {
            if (channel == null || !IsAuthenticated)
            {
                Log.LogInformation("BridgeReceiver {BridgeNumber} is not connected", BridgeNumber);
                return;
            }

            var answ = await channel.RequestAsync(new RequestGetMyMessages {OnlyNew = true});
            if (answ is ResponseMyChatParties r)
            {
                // mm is in queue, next will be triggered in ParseBridgeParties 
                await ChatManager.ParseBridgeParties(BridgeNumber, r);

                answ = await channel.RequestAsync(new RequestGetMyMessages {OnlyNew = true});
                await ParseMyMessages(answ as ResponseMyMessages);
            }
            else
            {
                var mm = answ as ResponseMyMessages;
                if (mm != null)
                {
                    var reqc = new MyPhone.Notifications.RequestGetConversations();
                    // Conversation ids are deduplicated with a HashSet, so each one is requested
                    // once.
                    reqc.CnvGids.AddRange(new HashSet<string>(mm.Messages.Select(x => x.CnvGid)));
                    var convs = await channel.RequestAsync(reqc) as ResponseGetConversations;
                    if (convs != null)
                    {
                        foreach (var c in convs.Conversations)
                            await ChatManager.SyncConversationInfo(c, BridgeNumber);
                        await ChatManager.SyncChatOnBridge(BridgeNumber, mm);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "[BR] BridgeReceiver {BridgeNumber}. GetMyMessages() has failed", BridgeNumber);
        }
    }

    /// <summary>
    /// When SyncChatOnBridge returns any conversation ids, those conversations are fetched and
    /// synced, and then the same batch goes through SyncChatOnBridge a second time. No returned ids
    /// means a single pass, and a null batch does nothing.
    /// </summary>
    private async Task ParseMyMessages(ResponseMyMessages? mm)
    {
        if (mm is null)
            return;

        var convsGids = await ChatManager.SyncChatOnBridge(BridgeNumber, mm);
        if (convsGids.Count > 0)
        {
            //get conversation infos
            var reqc = new MyPhone.Notifications.RequestGetConversations();
            reqc.CnvGids.AddRange(convsGids);
            var convs = channel is null 
                ? null 
                : await channel.RequestAsync(reqc) as ResponseGetConversations;
            if (convs != null)
            {
                foreach (var c in convs.Conversations)
                    await ChatManager.SyncConversationInfo(c, BridgeNumber);
                //remove orphans:
                await ChatManager.SyncChatOnBridge(BridgeNumber, mm);
            }
        }
    }

    /// <summary>
    /// Sends the current snapshot to a newly added client, but only when its id is allowed and a
    /// full update has already arrived; otherwise the client gets nothing.
    /// </summary>
    public void AddReceiver(IClient client, int id)
    {
        lock (groupsSync)
        {
            if (UserAllowed(id))
            {
                if (lastUpdate != null)
                    ClientManager.NotifyClient(client, lastUpdate);
            }
        }
    }

    /// <summary>
    /// Searches the groups in order and returns the first member whose extension number matches, as
    /// first and last name joined and trimmed. A null part leaves only the other, so a null
    /// FirstName with LastName "Smith" gives "Smith". It returns an empty string when there is no
    /// match or no snapshot.
    /// </summary>
    public string FindRemoteName(string ext)
    {
        lock (groupsSync)
        {
            if (lastUpdate != null)
            {
                foreach (var g in lastUpdate.Items)
                {
                    var m = g.Members.Items.FirstOrDefault(x => x.ExtensionNumber == ext);
                    if (m != null)
                        return (m.FirstName + " " + m.LastName).Trim();
                }
            }
        }
        return "";
    }

    public bool UserAllowed(int id)
    {
        return allowedIds?.Contains(id) ?? false;
    }

    /// <summary>
    /// Timer callback; it blocks its thread-pool thread until the send finishes.
    /// </summary>
    private void SendMyMessages(object? o)
    {
        SendMyMessagesAsync().Wait();
    }

    /// <summary>
    /// Fetches pending local chat data for this bridge. If the chat manager first returns a party
    /// list, that list is sent and the data is fetched again, so the remote side gets the parties
    /// before the messages. The final result is sent as is, and failures are logged.
    /// </summary>
    private async Task SendMyMessagesAsync() 
    {
         if (channel == null)
            return;
        try
        {
            var pm = await ChatManager.GetPbxMessages(BridgeNumber);
            if (pm is ResponseMyChatParties r)
            {
                Log.LogDebug(
                    "[BR] BridgeReceiver {BridgeNumber} NotifyServer, sends: ResponseMyChatParties, Count={Count}",
                    BridgeNumber, r.Participants.Count);
                await channel.RequestAsync(pm);
                pm = await ChatManager.GetPbxMessages(BridgeNumber);
            }

            var rm = pm as ResponseMyMessages;
            if (rm != null)
            {
                Log.LogDebug("[BR] BridgeReceiver {BridgeNumber} NotifyServer, sends: ResponseMyMessages, Count={Count}",
                    BridgeNumber, rm.Messages.Count);
            }

            await channel.RequestAsync(pm);
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "[BR] BridgeReceiver {BridgeNumber} NotifyServer got an exception", BridgeNumber);
        }
    }

    /// <summary>
    /// Forwards chat traffic from local users to the remote server and returns its reply. An empty
    /// message batch is not sent directly; it schedules the timer instead. A non-empty batch with
    /// no channel, unlisted message types and any exception all yield a plain success
    /// acknowledgement.
    /// </summary>
    public async Task<IExtensible> NotifyServer(IExtensible data)
    {
        try
        {
            Log.LogDebug("[BR] BridgeReceiver {BridgeNumber} NotifyServer, data: {Name}", BridgeNumber, data.GetType().Name);

            if (data is ResponseMyMessages rm)
            {
                if (rm.Messages.Count == 0)
                    _tmSendMessages.Change(100, 0);
                else
                if (channel != null)
                    return await channel.RequestAsync(data);
            }
            else if (data is NotificationChatFileProgress
                     or ChatTyping
                     or ResponseConversationInfo
                     or RequestCreateConversation
                     or NotificationChatMessageStatus
                     or ResponseMyChatParties
                     or NotificationChatTransferred
                     or RequestGetConversations
                     or NotificationChatMessageChanged
                     && channel != null)
            {
                return await channel.RequestAsync(data);
            }
        }
        catch (Exception ex)
        {
            Log.LogException(ex);
        }
        return Acknowledges.Success();
    }

    /// <summary>
    /// Stops only the message timer; closing the link and stopping reconnects is done by
    /// DisconnectReceiver.
    /// </summary>
    public void Dispose()
    {
        _tmSendMessages.Dispose();
    }
}
