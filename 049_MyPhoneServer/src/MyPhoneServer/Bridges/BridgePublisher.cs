/*
 * Represents one link to a remote phone system, identified by its line ID. It keeps a locked list
 * of connected clients, broadcasts data to them and drops them all when the line's number or
 * password changes. Clients register through AddClient and remove themselves when their session
 * closes. Incoming bridge requests are refused while chat is disabled; otherwise ProcessRequest
 * sends each one by its type to the chat handling. ParseMyMessages can ask the bridges for missing
 * conversations and then sync the same messages a second time.
 */
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using MyPhoneServer.Common;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;

namespace MyPhoneServer.Bridges
{
    internal class BridgePublisher
    {
        private static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.BridgePublisher");

        /// <summary>
        /// Whether this line publishes information; when Update flips it, the line's groups are
        /// marked as updated.
        /// </summary>
        internal bool Enabled;
        public string BridgeNumber { get; private set; }
        public string Password { get; private set; }
        public int ID { get; private set; }

        /// <summary>
        /// Guarded by locking the list itself, because session close handlers remove clients on
        /// other threads.
        /// </summary>
        private readonly List<IClient> clients = new List<IClient>();
        /// <summary>
        /// Holds the number the current clients authenticated with, so Update can compare it after
        /// BridgeNumber has already changed.
        /// </summary>
        private string AuthId = "";

        public BridgePublisher(ExternalLine el, bool enbl)
        {
            BridgeNumber = el.Number;
            AuthId = el.Number;
            Password = el.AuthPassword;
            ID = el.ID;
            Enabled = enbl;

            Log.LogTrace("[BP] new BridgePublisher {BridgeNumber} is created", BridgeNumber);
        }

        public void DisconnectAll()
        {
            Log.LogTrace("[BP] BridgePublisher {BridgeNumber}. DisconnectAll()", BridgeNumber);

            // Clients are copied out under the lock and disconnected outside it, so a Closed
            // handler that locks the list again cannot block on it.
            List<IClient> disconnClients;
            lock( clients )
            {
                disconnClients = new List<IClient>( clients );
                clients.Clear();   
            }
            disconnClients.ForEach(x => x.Disconnect());
        }

        /// <summary>
        /// Example: the stored number is "100" and el.Number is "101". AuthId still holds "100", so
        /// the mismatch disconnects every client before the new credentials are stored.
        /// </summary>
        public void Update(ExternalLine el, bool enabled)
        {
            Log.LogTrace("[BP] BridgePublisher {BridgeNumber}. Update()", BridgeNumber);

            BridgeNumber = el.Number;
            // if credentials changed then disconnect
            if( !string.IsNullOrEmpty(AuthId) )
            {
                if( !AuthId.Equals(el.Number) || !Password.Equals(el.AuthPassword) )
                {
                    DisconnectAll();
                }
            }
            AuthId = el.Number;
            Password = el.AuthPassword;

            // Only a real change of the flag triggers group updates, so calling Update repeatedly
            // with the same value sends nothing.
            if( Enabled != enabled )
            {
                Log.LogTrace("[BP] BridgePublisher {BridgeNumber} detects change of 'Publish information'", BridgeNumber);
                foreach( var cn in el.GroupMembership )
                {
                    ClientManager.groupsUpdater.Updated(Operation.Updated, cn.Group);
                }
            }
            Enabled = enabled;
        }

        public void AddClient( IClient client )
        {
            lock( clients )
            {
                clients.Add(client);   
            }

            Log.LogTrace("[BP] client {UserId} has been added", client.UserID);
            // A client without a session never removes itself and stays in the list until
            // DisconnectAll.
            if( client.Session == null ) return;

            client.Session.Closed += (sender, args) =>
            {
                Log.LogTrace("[BP] Receiver client {UserId} has been disconnected",  client.UserID);

                lock( clients )
                {
                    clients.Remove(client);   
                }
            };
        }

        public void SendData(IExtensible data)
        {
            Log.LogTrace("[BP] BridgePublisher {BridgeNumber}. SendData({Name})", BridgeNumber, data.GetType().Name);

            try
            {
                // Groups are refused here. The exception is caught below and only logged, so the
                // caller sees no error.
                if (data is Groups)
                    throw new Exception("Unexpected Group message. It should be delivered by groupsUpdater");

                // The lock is held while every client is notified, so adding or removing clients
                // waits until the broadcast ends.
                lock (clients)
                {
                    clients.ForEach(x => ClientManager.NotifyClient(x, data, null));
                }
            }
            catch (Exception exc)
            {
                Log.LogError(exc, "[BP] BridgePublisher {BridgeNumber}. SendData has failed", BridgeNumber);
            }
        }

        /// <summary>
        /// Each message type goes to one chat handler. Types with no case get a
        /// RequestIsNotSupported reply that names the type.
        /// </summary>
        public async Task<IExtensible> ProcessRequest(IExtensible request)
        {
            Log.LogTrace("[BP] BridgePublisher {BridgeNumber} received request: {Name}", BridgeNumber, request.GetType().Name );

            if( !ClientManager.ChatAllowed )
            {
                Log.LogWarning("BridgePublisher[{BridgeNumber}].ProcessRequest() skips {Request}, because Chat is disabled", BridgeNumber, request);
                return Acknowledges.ChatIsDisabled;
            }

            switch (request)
            {
                case RequestGetMyMessages _:
                    return await ChatManager.GetPbxMessages(BridgeNumber);

                case ResponseMyMessages msgs:
                    await ParseMyMessages(msgs);
                    return Acknowledges.Success();

                case ResponseMyChatParties mcp:
                    await ChatManager.ParseBridgeParties(BridgeNumber, mcp);
                    return Acknowledges.Success();

                case NotificationChatFileProgress fp:
                    return ChatFilesManager.DataFromBridge(BridgeNumber, fp);

                case ChatTyping ctd:
                    await ChatManager.ProcessChatTypingFromBridge(BridgeNumber, ctd);
                    return Acknowledges.Success();

                case ResponseConversationInfo cnv:
                    return await ChatManager.SyncConversationInfo(cnv.Conversation, BridgeNumber);

                case NotificationChatMessageStatus msgDelivery:
                    return await ChatManager.ProcessMessageStatusFromBridge(msgDelivery);

                case NotificationChatTransferred transferred:
                    return await ChatManager.SyncConversationInfo(transferred.PartyInfo,BridgeNumber);

                case NotificationChatMessageChanged msgChanged:
                    return await ChatMessageNotifications.SyncMessageUpdated(msgChanged);

                default:
                    return Acknowledges.RequestIsNotSupported(request.GetType().Name); 
            }
        }

        private async Task ParseMyMessages(ResponseMyMessages mm)
        {
            Log.LogTrace("[BP] BridgePublisher {BridgeNumber}. ParseMyMessages()", BridgeNumber);
            // The result is taken as the list of conversation IDs to fetch from the bridges. An
            // empty list ends the method after this single sync.
            var conversations = await ChatManager.SyncChatOnBridge(BridgeNumber, mm);

            if( conversations.Count > 0 ) 
            {
                var request = new RequestGetConversations();
                request.CnvGids.AddRange(conversations);

                // Any reply that is not a ResponseGetConversations skips both the per-conversation
                // sync and the second pass.
                if( await BridgeManager.ForwardToBridges(BridgeNumber, request) is ResponseGetConversations resp ) 
                {
                    Log.LogInformation("{Count} conversations received", resp.Conversations.Count);
                    foreach( var partyProfile in resp.Conversations ) 
                    {
                        await ChatManager.SyncConversationInfo(partyProfile, BridgeNumber);       
                    }

                    // get again and sync again!
                    await ChatManager.SyncChatOnBridge(BridgeNumber, mm);
                }
            }
        }
    }
}
