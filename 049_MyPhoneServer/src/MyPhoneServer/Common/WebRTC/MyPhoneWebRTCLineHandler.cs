/*
 * Binds one extension's browser softphone session to a WebRTC line. The line is built on
 * construction, register, unregister and destroy requests are forwarded to it, and its callbacks
 * become MyWebRTCEndpoint and WebRTCCall notifications through the CallOwner base. Registration
 * state and the last device contact are kept in fullState, so updates can send only what changed.
 * Incoming calls are wrapped in MyPhoneWebRTCCall, stored in the base's calls table under the
 * wrapper id and announced to the client, or sunk when the session is going away. Activated
 * records whether the client ever asked to register, which decides whether destruction is
 * reported.
 */
#nullable enable

using System;
using ExtensionUtils;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using ProtoBuf;
using SOLLAVEX.Configuration;
using TalleTra;
using static TalleTra.WebRTCEndPoint;

namespace MyPhoneServer.Common.WebRTC
{
    internal class MyPhoneWebRTCLineHandler : CallOwner, IWebRTCLineHandler
    {
        private static readonly ILogger Log = InjectionVariables
            .LoggerFactory
            .CreateLogger("MyPhone.MyPhoneWebRTCLineHandler");

        /// <summary>
        /// Exposes the line to the base class; it becomes null once the line reports Destroyed.
        /// </summary>
        internal override WebRTCLine? Phone => myLine;
        private WebRTCLine? myLine;
        /// <summary>
        /// Set by Register even when the line is missing; only an activated handler reports the
        /// loss of registration when the line is destroyed.
        /// </summary>
        private bool Activated { get; set; }
        public bool NeedsRegistration { get; private set; }

        internal MyPhoneWebRTCLineHandler(bool needsRegistration, Extension ext, string sessionID, string IP, MakeCallDestination allowedDestinations)
            : base(ext.Number, sessionID, IP, allowedDestinations)
        {
            string lineKey = string.Format("127.0.0.1:{0}", PhoneSystem.Root.GetParameterValue("SIPPORT") ?? "5060");
            WebRTCLineCfg lineConfig =
                new WebRTCLineCfg(ext.AuthPassword, ext.AuthID, ext.Number, lineKey, lineKey);
            // This handler is passed as the line's callback target, so IncomingCall, Registered,
            // Unregistered and Destroyed arrive here.
            myLine = TalleTra.EndPointFactory.CreateWebRTCLine(lineConfig, this);
            Activated = false;
            NeedsRegistration = needsRegistration;
        }

        /// <summary>
        /// Calls are sunk before the line is destroyed. The reference is copied and kept alive
        /// across Destroy because the Destroyed callback sets myLine to null.
        /// </summary>
        public override void EndSession()
        {
            SinkCalls();
            if (myLine != null)
            {
                var l = myLine;
                myLine.Destroy();
                GC.KeepAlive(l);
            }
        }
        
        /// <summary>
        /// Unlike EndSession, leaves active calls alone and only asks the line to destroy itself;
        /// the reply says the request was sent, not that destruction finished.
        /// </summary>
        public IExtensible Destroy()
        {
            if (Phone == null)
            {
                return Acknowledges.InvalidOperation("Phone is not available");
            }
            else
            {
                Phone.Destroy();
            }
            return Acknowledges.Success("Set destroy request");
        }
        /// <summary>
        /// A line that needs no registration is reported as registered at once, without a device
        /// contact, because no registration request is sent for it.
        /// </summary>
        public IExtensible Register()
        {
            Activated = true;
            if (Phone == null)
            {
                return Acknowledges.InvalidOperation("Phone is not available");
            }
            else if (NeedsRegistration)
            {
                Phone.Register();
                return Acknowledges.Success("sent registration request");
            }
            else
            {
                Notify(new MyWebRTCEndpoint
                {
                    Action = ActionType.Updated,
                    isWebRTCEnpointRegistered = true
                });
                return Acknowledges.Success("Does not require registration. DeviceContact field will not be provided");            
            }
            
        }
        public IExtensible Unregister()
        {
            if (Phone == null)
            {
                return Acknowledges.InvalidOperation("Phone is not available");
            }
            else
            {
                Phone.Unregister();
            }
            return Acknowledges.Success("Sent unregister request");
        }

        /// <summary>
        /// Runs under a lock on this handler, so the SinkMe check and the call table update are
        /// serialized with other code locking on it. Creating the wrapper makes it the endpoint's
        /// listener before the client is told. Any exception sinks the call, so a call that could
        /// not be announced is not kept.
        /// </summary>
        public void IncomingCall(TalleTra.WebRTCEndPoint call, string destination, string caller, string callerdisplayname)
        {
            try
            {
                lock (this)
                {
                    Log.LogInformation("WebRTC: Incoming call to {Value} on endpoint {Number}@{SessionId}",
                        destination, DNNumber, SessionID4Log);
                    if (!SinkMe)
                    {
                        MyPhoneWebRTCCall myCall = new MyPhoneWebRTCCall(this, call);
                        Log.LogInformation("Incoming call to {Value}:{ClientIp}", IsWebRtcLocal ? "Local" : "External",
                            ClientIP);
                        calls[myCall.id] = call;
                        Notify(new WebRTCCall
                        {
                            Action = ActionType.FullUpdate,
                            SIPDialogID = call?.DialogSetID,
                            Id = myCall.id,
                            sdpType = WebRTCEndpointSDPState.WRTCInitial,
                            other_party_number = caller,
                            other_party_displayname = callerdisplayname
                        });
                    }
                    else
                    {
                        Log.LogInformation(
                            "WebRTC: Ignored incoming call to {Value} on endpoint {Number}@{SessionId}. Session was destroyed",
                            destination, DNNumber, SessionID4Log);
                        SinkCall(call);
                    }
                }
            }
            catch
            {
                SinkCall(call);
                Log.LogError("Failed to accept call to {Value} on endpoint {Number}@{SessionId}",
                    destination, DNNumber, SessionID4Log);
            }

            GC.KeepAlive(call);
        }

        /// <summary>
        /// fullState keeps the last contact. The notification carries the contact only when it
        /// differs, so for a repeat registration from the same contact DeviceContact is null.
        /// </summary>
        public void Registered(string registeredContact)
        {
            fullState.isWebRTCEnpointRegistered = true;
            var contactChanged = registeredContact != fullState.DeviceContact;
            if (contactChanged)
            {
                fullState.DeviceContact = registeredContact;
            }
            
            Notify(new MyWebRTCEndpoint
            {
                Action = ActionType.Updated,
                isWebRTCEnpointRegistered = true,
                DeviceContact = contactChanged ? fullState.DeviceContact : null
            });
            Log.LogInformation("WebRTC: Endpoint registered - {Number}@{SessionId}  CONTACT=[{Device}]({Value})", DNNumber, SessionID4Log, fullState.DeviceContact, contactChanged ? "Changed" : "Not changed");
        }
        /// <summary>
        /// The client is sent an empty contact, but fullState keeps the old one, so it can be
        /// logged here and compared on the next Registered.
        /// </summary>
        public void Unregistered(int code)
        {
            fullState.isWebRTCEnpointRegistered = false;
            Notify(new MyWebRTCEndpoint
            {
                Action = ActionType.Updated,
                isWebRTCEnpointRegistered = false,
                DeviceContact = ""
            });
            Log.LogInformation("WebRTC: unregistered (not registered) endpoint {Number}@{SessionId} with code={Value}. Last Registered Contact [{Device}]", DNNumber, SessionID4Log, code, fullState.DeviceContact);
        }
        /// <summary>
        /// Clearing the line makes Phone null, so later Register, Unregister or Destroy requests
        /// answer InvalidOperation. A line that was never activated is dropped without a
        /// notification.
        /// </summary>
        public void Destroyed()
        {
            Log.LogInformation("WebRTC: Destroyed {Value} endpoint {Number}@{SessionId}", Activated ? "Active" : "Temporary",
                DNNumber, SessionID4Log);
            myLine = null;
            if (Activated)
            {
                fullState.isWebRTCEnpointRegistered = false;
                Notify(new MyWebRTCEndpoint
                {
                    Action = ActionType.Updated,
                    isWebRTCEnpointRegistered = false,
                    DeviceContact = ""
                });
            }
            
        }

        /// <summary>
        /// The requested name is ignored and the extension's own name is used; the lambda yields
        /// null when it receives no extension.
        /// </summary>
        public override string AdjustCallerDisplayName(string requestedDisplayName)
        {
            var me = ObjectModel.InvokeOnDNType<string, Extension>(DNNumber, extension => extension?.GetName());
            return me;
        }

        /// <summary>
        /// The outgoing caller id is always the extension number, whatever was requested.
        /// </summary>
        public override string AdjustCallerID(string requestedCallerID)
        {
            return DNNumber;
        }

        /// <summary>
        /// The destination is not consulted; locality comes from the session's own client address.
        /// </summary>
        public void InitLocalityForDestination(Action<bool, string> action, string desctination)
        {
            action.Invoke(IsWebRtcLocal, ClientIP);
        }
    }
} // namespace MyPhoneServer.Common.WebRTC
