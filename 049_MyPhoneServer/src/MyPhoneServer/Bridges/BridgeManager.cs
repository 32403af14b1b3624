/*
 * Keeps the registry of links to other phone systems. Each external line of a bridge gateway type
 * becomes a publisher, a receiver, or a WebMeeting bridge handled by WmBridge, according to its
 * properties and the cached licence flag. Initialize loads every external line once, configuration
 * changes arrive through BridgeUpdate, and licence changes re-evaluate all bridges. Connected
 * clients are matched to WmBridge or to publishers, and outgoing requests are routed by
 * ForwardToBridges to a connected receiver or else a publisher. All state is static and shared by
 * every caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MyPhoneServer.Common;
using MyPhoneServer.Http;
using ProtoBuf;
using SOLLAVEX.Configuration;
using HttpClient = MyPhoneServer.Http.HttpClient;

namespace MyPhoneServer.Bridges
{
    static class BridgeManager
    {
        private static readonly ILogger Log = InjectionVariables
            .LoggerFactory
            .CreateLogger("MyPhone.BridgeManager");
        private static readonly BridgePublishers publishers = new BridgePublishers();
        private static readonly BridgeReceivers receivers = new BridgeReceivers();

        /// <summary>
        /// Cached licence result: publishing and receiving are enabled only while it is true, and
        /// License_Changed compares against it so it acts only on real changes.
        /// </summary>
        private static bool _allFeaturesEnabled;
        private static IPhoneSystem? _root;

        /// <summary>
        /// Falls back to the global root when Initialize has not stored one.
        /// </summary>
        private static IPhoneSystem PhoneSystemRoot => _root ?? PhoneSystem.Root;

        /// <summary>
        /// Any failure while loading bridges tears everything down through DisconnectAll, so no
        /// partly built registry is left. The licence handler is attached only after all lines are
        /// loaded.
        /// </summary>
        public static void Initialize(IPhoneSystem root)
        {
            _root = root;
            try
            {
                _allFeaturesEnabled = MyPhoneServer.Common.License.AllFeaturesEnabled;

                WmBridge.Initialize(root);

                // The using declaration disposes the enumerated external lines when the method
                // leaves.
                using var extDisposer = root.GetExternalLines().GetDisposer();
                foreach (var el in extDisposer)
                {
                    AddBridge(el);
                }

                License.Changed += License_Changed;
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "BridgeManager.Initialize() thrown exception");

                DisconnectAll();
            }
        }

        /// <summary>
        /// A bridge that both publishes and receives appears once, because the numbers are merged
        /// into a set.
        /// </summary>
        public static IEnumerable<string> AllBridges
        {
            get
            {
                var all = new HashSet<string>(publishers.AllPublishers);
                all.UnionWith(receivers.AllReceivers);
                return all;
            }
        }

        /// <summary>
        /// Works only when the licence flag flips. Each bridge line is re-added, so publishers get
        /// the new publish flag, and receivers are created or removed; losing the licence removes
        /// the receiver of every bridge line.
        /// </summary>
        private static void License_Changed(object? sender, EventArgs e)
        {
            if (_allFeaturesEnabled == License.AllFeaturesEnabled)
            {
                return;
            }

            _allFeaturesEnabled = License.AllFeaturesEnabled;

            using var extDisposer = PhoneSystemRoot.GetExternalLines().GetDisposer();
            foreach (var el in extDisposer)
            {
                var type = el.Gateway.Type;
                // if this is not a 'remote pbx' bridge, ignore it
                if (type != GatewayType.BridgeMaster && type != GatewayType.BridgeSlave && type != GatewayType.BridgeSlaveOverTunnel)
                    continue;

                AddBridge(el);
            }
        }


        /// <summary>
        /// Only an HTTP client whose user id matches a publisher number gets that publisher
        /// attached; any other client is left unchanged.
        /// </summary>
        public static void SetPublisher(IClient client)
        {
            BridgePublisher? bdg = publishers.GetByNumber(client.UserID);

            if (client is HttpClient httpClient && bdg != null)
            {
                httpClient.myPublisher = bdg;
            }
        }

        /// <summary>
        /// Returns false for non-bridge gateways and true otherwise. A line marked
        /// WEBRTC_ACTIVE_BRIDGE goes only to WmBridge and gets no publisher or receiver entry here.
        /// </summary>
        private static bool AddBridge(ExternalLine el)
        {
            var type = el.Gateway.Type;

            // if this is neither a 'remote pbx' bridge nor the WebMeeting bridge, ignore it
            if (type != GatewayType.BridgeMaster && type != GatewayType.BridgeSlave && type != GatewayType.BridgeSlaveOverTunnel && type != GatewayType.WebMeetingBridge)
                return false;

            // if WebMeeting Bridge, register separately and exit
            if (el.GetPropertyValue("WEBRTC_ACTIVE_BRIDGE") == "1")
            {
                lock (publishers) { publishers.Remove(el); }
                lock (receivers) { receivers.Remove(el); }
                WmBridge.AddOrUpdate(el);
                return true;
            }

            // Publishing needs both the licence and REMOTEPBX_PUBLISH set to 1. An existing
            // publisher is updated, not replaced, so a line that stops publishing keeps its entry
            // with the flag false.
            var needPublish = _allFeaturesEnabled && el.GetPropertyValue("REMOTEPBX_PUBLISH") == "1";

            lock (publishers)
            {
                if (publishers.TryGetBridge(el, out var thePublisher))
                {
                    thePublisher?.Update(el, needPublish);
                }
                else
                {
                    publishers.Add(new BridgePublisher(el, needPublish));
                }
            }
            UpdateReceiver(el);

            return true;
        }

        /// <summary>
        /// A receiver exists only while the licence is on and REMOTEPBX_RECEIVE is 1; in every
        /// other case any existing receiver for the line is removed.
        /// </summary>
        private static void UpdateReceiver(ExternalLine el)
        {
            if (_allFeaturesEnabled && el.GetPropertyValue("REMOTEPBX_RECEIVE") == "1")
            {
                lock (receivers)
                {
                    if (receivers.TryGetBridge(el, out var receiver))
                    {
                        receiver?.Update(el);
                    }
                    else
                    {
                        receivers.Add(new BridgeReceiver(el));
                    }
                }
            }
            else
            {
                lock (receivers)
                {
                    receivers.Remove(el);
                }
            }
        }

        /// <summary>
        /// Added and Changed share one path because AddBridge updates existing entries. Deleted
        /// removes the line from WmBridge, publishers and receivers, and returns true if either
        /// list changed; any other operation does nothing and returns false.
        /// </summary>
        public static bool BridgeUpdate(Operation op, ExternalLine bridge)
        {
            if (op == Operation.Inserted || op == Operation.Updated)
            {
                return AddBridge(bridge);
            }
            else if (op == Operation.Deleted)
            {
                WmBridge.Remove(bridge);

                bool changed = false;
                bool changed2 = false;
                lock (publishers) { changed = publishers.Remove(bridge); }
                lock (receivers) { changed2 = receivers.Remove(bridge); }

                return changed || changed2;
            }
            return false;
        }

        public static bool HasPublisher(string user)
        {
            lock (publishers)
            {
                return publishers.Contains(user);
            }
        }
        /// <summary>
        /// WmBridge gets the first chance to claim the client; only when it declines is the client
        /// offered to the publishers.
        /// </summary>
        public static void ClientConnected(IClient client)
        {
            if (!WmBridge.ClientConnected(client))
                publishers.AddClient(client);
        }

        public static Task<IExtensible> RequestToPublisher(IClient from, IExtensible request)
        {
            return publishers.RequestToPublisher(from, request);
        }
        public static void CheckReceiver(IClient client, int id)
        {
            receivers.ExtensionConnected(client, id);
        }

        /// <summary>
        /// Also detaches the licence handler, so a later licence change does not recreate bridges.
        /// </summary>
        public static void DisconnectAll()
        {
            License.Changed -= License_Changed;

            receivers.DisconnectAll();

            publishers.Clear();
        }

        public static void ResyncChats()
        {
            receivers.ResyncChats();
        }
        public static bool ReceiverExists(string number)
        {
            return receivers.Contains(number);
        }

        /// <summary>
        /// A connected receiver is preferred, and its server's reply is returned. Otherwise a
        /// publisher with that number is sent the request without waiting for a reply, and success
        /// comes back at once; for example, a disconnected receiver plus a publisher gives
        /// Success(null). With neither, OperationFailed is returned.
        /// </summary>
        public static async Task<IExtensible> ForwardToBridges(string bridgeNum, IExtensible request)
        {
            BridgeReceiver? receiver = receivers.GetByNumber(bridgeNum);

            if (receiver is { IsConnected: true })
            {
                return await receiver.NotifyServer(request);
            }
            else
            {
                BridgePublisher? publisher = publishers.GetByNumber(bridgeNum);

                if (publisher != null)
                {
                    publisher.SendData(request);
                    return Acknowledges.Success(null);
                }
            }
            return Acknowledges.OperationFailed(null);
        }

        /// <summary>
        /// A null number returns null without a lookup.
        /// </summary>
        public static BridgeReceiver? GetReceiver(string? number)
        {
            if (number == null)
                return null;

            return receivers.GetByNumber(number);
        }

        public static IEnumerable<EntityPhoneBook> GetPhoneBooksFor(int extId)
        {
            return receivers.GetPhoneBooksFor(extId);
        }
    }
} // namespace MyPhoneServer.Bridges
