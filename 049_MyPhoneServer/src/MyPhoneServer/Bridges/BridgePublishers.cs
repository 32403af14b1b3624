/*
 * Keeps the set of bridge publishers and finds them by line ID or by bridge number. A client is
 * routed to a publisher whose BridgeNumber equals its UserID. The same match decides which
 * publisher answers the client's requests. Removing or clearing publishers always disconnects
 * their clients first. The list has no lock of its own.
 */
using LoggerNet;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using MyPhoneServer.Common;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MyPhoneServer.Http;
using SOLLAVEX.Configuration;
using HttpClient = MyPhoneServer.Http.HttpClient;

namespace MyPhoneServer.Bridges
{
    internal class BridgePublishers
    {
        private static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.BridgePublishers");

        private readonly List<BridgePublisher> publishers = new List<BridgePublisher>();

        public bool TryGetBridge(ExternalLine el, out BridgePublisher bridge)
        {
            // Looks up by line ID rather than number, so a line whose number changed still finds
            // its publisher.
            bridge = publishers.FirstOrDefault(x=>x.ID == el.ID);

            return bridge != null;
        }

        public bool Contains(string user)
        {
            return publishers.Exists(x => x.BridgeNumber == user);
        }

        public void Add(BridgePublisher publisher)
        {
            publishers.Add(publisher);
            Log.LogTrace("[BP] Current number of publishers: {Count}", publishers.Count);
        }

        public bool Remove(ExternalLine el)
        {
            var publisher = GetById(el.ID);
            if( publisher != null )
            {
                Log.LogTrace("[BP] Removing publisher {BridgeNumber}", publisher.BridgeNumber);
                publisher.DisconnectAll();
                publishers.Remove(publisher);

                Log.LogTrace("[BP] Current number of publishers: {Count}", publishers.Count);

                return true;
            }
            return false;
        }

        public void Clear()
        {
            // Each pass removes the first publisher even if DisconnectAll throws, so the loop
            // always ends.
            while (publishers.Count > 0)
            {
                var bpub = publishers.FirstOrDefault();
                if( bpub != null )
                {
                    try
                    {
                        bpub.DisconnectAll();
                    }
                    catch(Exception exc)
                    {
                        Log.LogError(exc, "[BP] BridgePublisher {BridgeNumber} DisconnectAll() thrown exception", bpub.BridgeNumber);
                    }
                    
                    publishers.Remove(bpub);
                }
            }

            publishers.Clear();
        }

        public void AddClient( IClient client )
        {
            // A client whose UserID matches no bridge number is ignored.
            var publisher = GetByNumber( client.UserID );
            if( publisher != null )         
            {
                publisher.AddClient(client);
                // The cast requires the client to be an HttpClient, and it runs only after the
                // client has already joined the publisher.
                var httpClient = (HttpClient)client;
                if (!httpClient.NotificationConnected)
                {
                    // If the notification channel is not connected yet, the full groups state is
                    // deferred until the client asks for initial data.
                    httpClient.PushInitialData = () => ClientManager.groupsUpdater.QueueFullState(client);
                }
            }
        }

        public Task<IExtensible> RequestToPublisher( IClient client, IExtensible request )
        {
            // The catch covers only the lookup and the synchronous start of ProcessRequest. Faults
            // inside that async method come back through the returned task.
            try
            {
                var publisher = GetByNumber( client.UserID );
                if( publisher != null )
                    return publisher.ProcessRequest(request);
            }
            catch (Exception exc)
            {
                Log.LogException(exc);
                return Task.FromResult((IExtensible)Acknowledges.ExceptionOccured(exc));
            }

            // Reached when no publisher's number matches the client's UserID.
            return Task.FromResult((IExtensible)Acknowledges.BridgeNotFound(client.UserID));
        }

        public BridgePublisher GetByNumber( string id )
        {
            if( id == null ) return null;

            // The comparison is an exact, case-sensitive string match.
            return publishers.FirstOrDefault(x=>x.BridgeNumber.Equals(id));
        }

        public BridgePublisher GetById( int id )
        {
            return publishers.FirstOrDefault(x=>x.ID.Equals(id));
        }

        /// <summary>
        /// The sequence is evaluated lazily over the live list, so it reflects later adds and
        /// removes.
        /// </summary>
        public IEnumerable<string> AllPublishers => publishers.Select(x=>x.BridgeNumber);
    }
}
