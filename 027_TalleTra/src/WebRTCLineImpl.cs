/*
 * Wraps a native SIP line. The constructor builds a callback bridge and passes its native handler
 * object, with the server, proxy and credentials, to the native line constructor. Register and
 * Unregister drive SIP registration, and outgoing calls are created as WebRTCEndPointImpl objects
 * on the line pointer. Events flow back through the nested CallBacks class, which reports
 * registration, unregistration, destruction, incoming calls and client-locality requests to the
 * IWebRTCLineHandler. Native objects are released by finalizers, not by a Dispose method.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TalleTra
{
    internal class WebRTCLineImpl : WebRTCLine
    {
        #region Implementation
        /// <summary>
        /// Native line pointer, passed to every native line call and to each outgoing endpoint.
        /// </summary>
        private IntPtr webRTCLine = IntPtr.Zero;
        /// <summary>
        /// Held so the bridge and its delegates live as long as the line does.
        /// </summary>
        private CallBacks myCallBacks;

        #region InteropPrototypes
        [DllImport("OBLEREXWebRTCHandler", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr WebRTCLine_Constructor(
            string server, string proxy,
            string user, string authuser, string authpass, IntPtr handler);

        [DllImport("OBLEREXWebRTCHandler", CallingConvention = CallingConvention.Cdecl)]
        private static extern void WebRTCLine_Destroy(IntPtr nativeObj);
        [DllImport("OBLEREXWebRTCHandler", CallingConvention = CallingConvention.Cdecl)]
        private static extern void WebRTCLine_Register(IntPtr nativeObj);
        [DllImport("OBLEREXWebRTCHandler", CallingConvention = CallingConvention.Cdecl)]
        private static extern void WebRTCLine_Unregister(IntPtr nativeObj);
        [DllImport("OBLEREXWebRTCHandler", CallingConvention = CallingConvention.Cdecl)]
        private static extern void WebRTCLine_Destructor(IntPtr obj);
        #endregion

        /// <summary>
        /// The bridge must exist before the native line is built, because its native object is a
        /// constructor argument.
        /// </summary>
        internal WebRTCLineImpl(WebRTCLineCfg cfg, IWebRTCLineHandler handler)
        {
            myCallBacks = new CallBacks(handler);
            GC.SuppressFinalize(myCallBacks);
            webRTCLine = WebRTCLine_Constructor(cfg.Server, cfg.Proxy, cfg.User, cfg.AuthUser, cfg.AuthPass, myCallBacks.nativeObj);
        }
        #endregion
        #region Props
        public IWebRTCLineHandler Handler => myCallBacks.handler_;
        #endregion
        #region Methods
        /// <summary>
        /// Calls the native destroy entry point, which is separate from the destructor entry point
        /// the finalizer uses.
        /// </summary>
        public void Destroy()
        {
            WebRTCLine_Destroy(webRTCLine);
        }

        /// <summary>
        /// Passes null for the three pickup arguments. If the native call did not start,
        /// isInitialized reads zero and the endpoint is disposed at once. That frees the native
        /// call, and the caller gets null instead of an unusable endpoint.
        /// </summary>
        public WebRTCEndPoint MakeCall(IWebRTCEndpointHandler listener, string sdp, string destination
            , string DisplayName, string CallerID, string clientId, bool isWebRTCClientLocal, string clientIP)
        {
            var retval = new WebRTCEndPointImpl(webRTCLine, listener, sdp, destination, DisplayName, CallerID, clientId, isWebRTCClientLocal, clientIP, null, null, null);
            if (retval.isInitialized)
            {
                return retval;
            }
            else
            {
                retval.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Same flow as the overload above, but forwards the pickup fields instead of nulls.
        /// </summary>
        public WebRTCEndPoint MakeCall(IWebRTCEndpointHandler listener, string sdp, string destination
            , string DisplayName, string CallerID, string clientId, bool isWebRTCClientLocal, string clientIP, string pickupStr, string pickupTo, string pickupToDisplayName)
        {
            var retval = new WebRTCEndPointImpl(webRTCLine, listener, sdp, destination, DisplayName, CallerID, clientId, isWebRTCClientLocal, clientIP, pickupStr, pickupTo, pickupToDisplayName);
            if (retval.isInitialized)
            {
                return retval;
            }
            else
            {
                retval.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Returns nothing, so the outcome can be seen only through the handler's Registered and
        /// Unregistered callbacks.
        /// </summary>
        public void Register()
        {
            WebRTCLine_Register(webRTCLine);
        }

        public void Unregister()
        {
            WebRTCLine_Unregister(webRTCLine);
        }

        /// <summary>
        /// Runs the native destructor on collection when the pointer is set. With no Dispose, when
        /// this happens depends on the garbage collector.
        /// </summary>
        ~WebRTCLineImpl()
        {
            if (webRTCLine != IntPtr.Zero)
            {
                WebRTCLine_Destructor(webRTCLine);
            }
            // The bridge is finalized only after the native line is gone.
            if (myCallBacks != null)
            {
                GC.ReRegisterForFinalize(myCallBacks);
            }
        }
        #endregion

        /// <summary>
        /// Bridges native line events to the IWebRTCLineHandler. The five delegates are kept in
        /// fields because native code holds only their function pointers.
        /// </summary>
        private class CallBacks
        {
            internal IntPtr nativeObj;
            #region Delegates
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate void RegisteredCallback(string registeredContact);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate void UnregisteredCallback(int code);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate void DestroyedCallback();
            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            private delegate void IncomingCallCallback(IntPtr call, string destination, string sip_dialog_set_id, string othrepartySIPIDNumber, IntPtr otherPartyDisplayName);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            private delegate void InitLocalityCallBack(IntPtr call, string destination);


            #endregion

            #region Interop
            [DllImport("OBLEREXWebRTCHandler", CallingConvention = CallingConvention.Cdecl)]
            private static extern IntPtr WebRTCLineHandler_Constructor(
                RegisteredCallback registered, UnregisteredCallback unregistered, DestroyedCallback destroyed, IncomingCallCallback incoming_call, InitLocalityCallBack init_locality);
            [DllImport("OBLEREXWebRTCHandler", CallingConvention = CallingConvention.Cdecl)]
            private static extern void WebRTCLineHandlerInterop_Destructor(IntPtr obj);
            #endregion

            private RegisteredCallback registered;
            private UnregisteredCallback unregistered;
            private DestroyedCallback destroyed;
            private IncomingCallCallback incoming_call;
            private InitLocalityCallBack init_locality;
            internal IWebRTCLineHandler handler_;

            internal CallBacks(IWebRTCLineHandler handler)
            {
                handler_ = handler;

                registered = Registered;
                unregistered = Unregistered;
                destroyed = Destroyed;
                incoming_call = IncomingCall;
                init_locality = InitLocality;

                nativeObj = WebRTCLineHandler_Constructor(registered, unregistered, destroyed, incoming_call, init_locality);
            }

            /// <summary>
            /// Hands the handler a callback bound to the raw call pointer. When the handler invokes
            /// it with a locality flag and client IP, the setting is written straight to the native
            /// call.
            /// </summary>
            private void InitLocality(IntPtr call, string destination)
            {
                handler_.InitLocalityForDestination((x, y) => { WebRTCEndPointImpl.WebRTCEndPoint_setClientLocality(call, x, y); }, destination);
            }

            private void Registered(string registeredContact) =>
                handler_.Registered(registeredContact);
            private void Unregistered(int code) =>
                handler_.Unregistered(code);
            private void Destroyed() =>
                handler_.Destroyed();
            /// <summary>
            /// Same NUL-scan UTF-8 decoding as the endpoint bridge, used here for the other party's
            /// display name.
            /// </summary>
            private string ToStr(IntPtr strptr)
            {
                if (strptr == IntPtr.Zero)
                    return "";
                var length = 0;
                while (Marshal.ReadByte(strptr, length) != 0) length++;
                return ToStr(strptr, length);
            }
            private string ToStr(IntPtr strptr, int length)
            {
                try
                {
                    byte[] strbuf = new byte[length];
                    Marshal.Copy(strptr, strbuf, 0, length);
                    return Encoding.UTF8.GetString(strbuf, 0, length);

                }
                catch
                {
                    return string.Empty;
                }
            }

            /// <summary>
            /// Wraps the native call in a new endpoint carrying the dialog set id, and that
            /// endpoint installs its own listener on the call. The display name is decoded as UTF-8
            /// from a raw pointer, while the other strings arrive ANSI-marshaled.
            /// </summary>
            private void IncomingCall(IntPtr call, string destination, string sip_dialog_set_id, string othrepartySIPIDNumber, IntPtr otherPartyDisplayName) =>
        handler_.IncomingCall(new WebRTCEndPointImpl(call, sip_dialog_set_id), destination, othrepartySIPIDNumber, ToStr(otherPartyDisplayName));

            /// <summary>
            /// Frees the native line handler object once the bridge is collected.
            /// </summary>
            ~CallBacks()
            {
                if (nativeObj != IntPtr.Zero)
                {
                    WebRTCLineHandlerInterop_Destructor(nativeObj);
                    nativeObj = IntPtr.Zero;
                }
            }
        }
    }
}
