/*
 * Wraps one native call in a managed endpoint and bridges its events back to the application. An
 * outgoing endpoint asks the native line to start a call with a fresh callback bridge. An incoming
 * endpoint adopts a call pointer the native side already created and attaches a fresh bridge to
 * it. Hold, SDP delivery, DTMF, text messages and termination pass the stored call pointer to
 * native functions. The nested CallBacks class turns native callbacks into calls on the
 * IWebRTCEndpointHandler; the native call and then the bridge are released by Dispose or the
 * finalizer.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TalleTra
{
    /// <summary>
    /// Each instance owns exactly one native call pointer and one CallBacks bridge. The bridge is
    /// referenced from a field, so it stays reachable together with its delegates for as long as
    /// the endpoint is.
    /// </summary>
    internal class WebRTCEndPointImpl : WebRTCEndPoint, IDisposable
    {
        #region InteropPrototypes
        /// <summary>
        /// Most strings use ANSI marshaling, but the two display names are marshaled as UTF-8. This
        /// way non-ASCII names are not reduced to the ANSI code page on the way to native code.
        /// </summary>
        [DllImport("OBLEREXWebRTCHandler", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr WebRTCLine_MakeCall(IntPtr line, IntPtr listener, string sdp, string destination
            , [MarshalAs(UnmanagedType.LPUTF8Str)] string DisplayName, string CallerID, string clientId, bool isWebRTCClientLocal, string clientIP
                , string pickupStr, string pickupTo, [MarshalAs(UnmanagedType.LPUTF8Str)] string pickupToDisplayName);
        [DllImport("OBLEREXWebRTCHandler", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void WebRTCEndPoint_setListener(IntPtr line, IntPtr listener);
        /// <summary>
        /// Internal rather than private because the line's locality callback calls it directly on a
        /// raw call pointer, without an endpoint object.
        /// </summary>
        [DllImport("OBLEREXWebRTCHandler", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void WebRTCEndPoint_setClientLocality(IntPtr endPoint, bool isWebRTCClientLocal, string clientIP);
        /// <summary>
        /// Returns an int, and isInitialized treats any nonzero value as true.
        /// </summary>
        [DllImport("OBLEREXWebRTCHandler", CallingConvention = CallingConvention.Cdecl)]
        private static extern int WebRTCEndPoint_IsInitialized(IntPtr obj);
        [DllImport("OBLEREXWebRTCHandler", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool WebRTCEndPoint_hold(IntPtr obj);
        [DllImport("OBLEREXWebRTCHandler", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool WebRTCEndPoint_provideSDP(IntPtr obj, int transactionID, bool isOffer, string sdp);
        [DllImport("OBLEREXWebRTCHandler", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool WebRTCEndPoint_sendDtmf(IntPtr webRTCEP, int dtmf);
        /// <summary>
        /// Takes a raw pointer instead of a string so that sendSMS can pass UTF-8 bytes it encoded
        /// itself rather than ANSI text.
        /// </summary>
        [DllImport("OBLEREXWebRTCHandler", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool WebRTCEndPoint_sendSMS(IntPtr webRTCEP, IntPtr text);

        [DllImport("OBLEREXWebRTCHandler", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool WebRTCEndPoint_terminate(IntPtr obj);
        [DllImport("OBLEREXWebRTCHandler", CallingConvention = CallingConvention.Cdecl)]
        private static extern void WebRTCEndPoint_Destructor(IntPtr ptr);
        #endregion

        #region Implementation
        /// <summary>
        /// Set only by the incoming-call constructor; outgoing endpoints hold null until
        /// DialogSetID is assigned.
        /// </summary>
        private string my_sip_dialog_set_id;
        /// <summary>
        /// Kept in a field so the bridge, its delegates and its native listener object stay alive
        /// as long as this endpoint.
        /// </summary>
        private CallBacks myCallback;
        /// <summary>
        /// Zeroed by Dispose, so the native destructor runs at most once for this call.
        /// </summary>
        private IntPtr nativeCall_ = IntPtr.Zero;

        /// <summary>
        /// The bridge and its handler are set up before MakeCall runs, so events raised while the
        /// call is being set up already find a handler.
        /// </summary>
        internal WebRTCEndPointImpl(IntPtr line, IWebRTCEndpointHandler listener, string sdp, string destination
            , string DisplayName, string CallerID, string clientId, bool isWebRTCClientLocal, string clientIP, string pickupStr, string pickupTo, string pickupToDisplayName)
        {
            myCallback = new CallBacks();
            myCallback.handler = listener;
            // A failed start is not detected here; the line's MakeCall checks isInitialized
            // afterwards and disposes the endpoint.
            nativeCall_ = WebRTCLine_MakeCall(line, myCallback.nativeObj, sdp, destination, DisplayName, CallerID, clientId, isWebRTCClientLocal, clientIP, pickupStr, pickupTo, pickupToDisplayName);
        }

        internal WebRTCEndPointImpl(IntPtr nativeCall, string sip_dialog_set_id)
        {
            nativeCall_ = nativeCall;
            myCallback = new CallBacks();
            my_sip_dialog_set_id = sip_dialog_set_id;

            // Replaces the native call's listener with this endpoint's bridge. Its handler stays
            // null until the application assigns Listener, so that assignment must come before
            // native events for this call are expected.
            WebRTCEndPoint_setListener(nativeCall_, myCallback.nativeObj);
        }
        #endregion
        #region Props
        /// <summary>
        /// Queried from native code on every read, not cached.
        /// </summary>
        public bool isInitialized => (WebRTCEndPoint_IsInitialized(nativeCall_) != 0);

        public IWebRTCEndpointHandler Listener 
        { 
            get => myCallback.handler;
            set => myCallback.handler = value;
        }

        /// <summary>
        /// Plain managed storage: changing it does not notify native code, and the equality check
        /// only skips a redundant assignment.
        /// </summary>
        public string DialogSetID
        { 
            get => my_sip_dialog_set_id;
            set 
            { 
                if (value != my_sip_dialog_set_id)
                {
                    my_sip_dialog_set_id = value;
                }
            }
        }
        #endregion
        #region Methods

        /// <summary>
        /// Each action forwards to the native call and returns the native success flag unchanged.
        /// </summary>
        public bool hold() =>
            WebRTCEndPoint_hold(nativeCall_);


        public bool provideSDP(int transactionID, bool isOffer, string sdp) =>
            WebRTCEndPoint_provideSDP(nativeCall_,transactionID,isOffer, sdp);


        /// <summary>
        /// The char widens to its UTF-16 code, so '5' is sent as 53 and '#' as 35.
        /// </summary>
        public bool sendDtmf(char dtmf) =>
            WebRTCEndPoint_sendDtmf(nativeCall_, dtmf);


        /// <summary>
        /// Encodes the text as UTF-8 by hand, since the import's ANSI marshaling would lose
        /// characters outside the code page.
        /// </summary>
        public bool sendSMS(string text)
        {
            // The appended "\0" terminates the buffer: "Hi" yields the 3 bytes 0x48 0x69 0x00. A
            // null text concatenates to just the terminator and is sent as an empty string.
            byte[] utf8Bytes = Encoding.UTF8.GetBytes(text + "\0");
            // Unmanaged memory keeps the bytes at a fixed address during the native call, and the
            // finally block frees it even if the call throws.
            IntPtr ptr = Marshal.AllocCoTaskMem(utf8Bytes.Length);
            Marshal.Copy(utf8Bytes, 0, ptr, utf8Bytes.Length);
            try
            {
                return WebRTCEndPoint_sendSMS(nativeCall_, ptr);
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(ptr);
                }
            }
        }


        public bool terminate() =>
            WebRTCEndPoint_terminate(nativeCall_);


        #region Dispose
        /// <summary>
        /// Set after the first cleanup, so later Dispose calls and the finalizer do nothing.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// Both paths release the native call, then the bridge. The disposing path additionally suppresses the
        /// finalizer, since there are no managed resources to free.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    GC.SuppressFinalize(this);
                }

                // Native call
                if (nativeCall_ != IntPtr.Zero)
                {
                    WebRTCEndPoint_Destructor(nativeCall_);
                    nativeCall_ = IntPtr.Zero;
                }

                // Native listener, only after the call that references it is gone
                myCallback?.Release();

                disposedValue = true;
            }
        }

        /// <summary>
        /// Runs only if Dispose was never called, releasing the native call during garbage
        /// collection.
        /// </summary>
        ~WebRTCEndPointImpl()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
        }
        #endregion

        /// <summary>
        /// Builds one native listener object from sixteen delegates and forwards each native
        /// callback to handler. Native code keeps only raw function pointers, so every delegate is
        /// also stored in a field. If a delegate were collected, native code would call into a
        /// freed thunk.
        /// </summary>
        private class CallBacks
        {
            /// <summary>
            /// Native listener pointer, handed to MakeCall or setListener and freed by
            /// Release.
            /// </summary>
            internal IntPtr nativeObj;
            #region Delegates
            /// <summary>
            /// Signatures must match what the native constructor expects. Strings mostly arrive as
            /// IntPtr so the bridge can decode them as UTF-8 itself.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            private delegate string getOfferCallback();
            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            private delegate string getAnswerCallback(IntPtr offer);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            private delegate bool setAnswerCallback(IntPtr answer);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            private delegate bool holdCallback();

            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            private delegate bool heldCallback();

            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            private delegate bool establishedCallback();
            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            private delegate bool endedCallback();
            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            private delegate bool RequestFailedCallback();

            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            private delegate void PartyUpdatedCallback(IntPtr displayName, IntPtr callerId);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            private delegate void message_arrivedCallback(IntPtr text, int length);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            private delegate void message_failedCallback(IntPtr text, int length, int code);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            private delegate void message_deliveredCallback(IntPtr text, int length);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            private delegate void SipChatAllowedCallback(bool allowed);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            private delegate bool RequestAsyncOfferCallback(int transactionID);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            private delegate bool RequestAsyncAnswerCallback(int transactionID, IntPtr sdp);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            private delegate void SIPDialogSetIDUpdatedCallback(string dialog_set_id);
            #endregion
            #region Interop
            [DllImport("OBLEREXWebRTCHandler", CallingConvention = CallingConvention.Cdecl)]
            private static extern IntPtr WebRTCEndpointHandlerInterop_Constructor(
                getOfferCallback getOffer, getAnswerCallback getAnswer, setAnswerCallback setAnswer
                , holdCallback hold, heldCallback held, endedCallback ended, RequestFailedCallback RequestFailed
                , PartyUpdatedCallback PartyUpdated, message_arrivedCallback message_arrived, message_failedCallback message_failed, message_deliveredCallback message_delivered, SipChatAllowedCallback SipChatAllowed
                , RequestAsyncOfferCallback RequestAsyncOffer, RequestAsyncAnswerCallback RequestAsyncAnswer, SIPDialogSetIDUpdatedCallback SIPDialogSetIDUpdated, establishedCallback established);
            [DllImport("OBLEREXWebRTCHandler", CallingConvention = CallingConvention.Cdecl)]
            private static extern void WebRTCEndpointHandlerInterop_Destructor(IntPtr obj);
            #endregion
            #region Callbacks
            private getOfferCallback getOffer_;
            private getAnswerCallback getAnswer_;
            private setAnswerCallback setAnswer_;
            private holdCallback hold_;
            private heldCallback held_;
            private endedCallback ended_;
            private RequestFailedCallback RequestFailed_;

            private PartyUpdatedCallback PartyUpdated_;
            private message_arrivedCallback message_arrived_;
            private message_failedCallback message_failed_;
            private message_deliveredCallback message_delivered_;
            private SipChatAllowedCallback SipChatAllowed_;
            private RequestAsyncOfferCallback RequestAsyncOffer_;
            private RequestAsyncAnswerCallback RequestAsyncAnswer_;
            private SIPDialogSetIDUpdatedCallback SIPDialogSetIDUpdatedCallback_;
            private establishedCallback EstablishedCallback_;
            /// <summary>
            /// Target of every forwarded callback, assigned through the endpoint's Listener
            /// property.
            /// </summary>
            internal IWebRTCEndpointHandler handler { get; set; }
            #endregion

            /// <summary>
            /// Every delegate is created and stored before being handed to native code, so each is
            /// reachable before native code can call it.
            /// </summary>
            internal CallBacks()
            {
                getOffer_ = getOffer;
                getAnswer_ = getAnswer;
                setAnswer_ = setAnswer;
                hold_ = hold; ;
                held_ = held;
                EstablishedCallback_ = established;
                ended_ = ended;
                RequestFailed_ = RequestFailed;

                PartyUpdated_ = PartyUpdated;
                message_arrived_ = message_arrived;
                message_failed_ = message_failed;
                message_delivered_ = message_delivered;
                SipChatAllowed_ = SipChatAllowed;
                RequestAsyncOffer_ = RequestAsyncOffer;
                RequestAsyncAnswer_ = RequestAsyncAnswer;
                SIPDialogSetIDUpdatedCallback_ = SIPDialogSetIDUpdated;

                // Argument order follows the native signature: ended precedes the message
                // callbacks and established comes last, unlike the field assignments above.
                nativeObj = WebRTCEndpointHandlerInterop_Constructor
                    (getOffer_, getAnswer_, setAnswer_, hold_, held_, ended_, RequestFailed_
                     , PartyUpdated_, message_arrived_, message_failed_, message_delivered_, SipChatAllowed_, RequestAsyncOffer_, RequestAsyncAnswer_, SIPDialogSetIDUpdatedCallback_, EstablishedCallback_);
                // The owning endpoint calls Release after its native call is destroyed.
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// The returned SDP string is marshaled back to native code as ANSI, per the delegate's
            /// CharSet.
            /// </summary>
            private string getOffer() =>
                handler.getOffer();
            private string getAnswer(IntPtr offer) =>
                handler.getAnswer(ToStr(offer));
            private bool setAnswer(IntPtr answer) =>
                handler.setAnswer(ToStr(answer));

            private bool hold() =>
                handler.hold();

            private bool held() =>
                handler.held();
            private bool established() =>
                handler.established();
            private bool ended() =>
                handler.ended();
            private bool RequestFailed() =>
                handler.RequestFailed();

            /// <summary>
            /// Decodes a NUL-terminated UTF-8 string. A zero pointer gives an empty string;
            /// otherwise bytes are counted up to the first zero and then decoded. For 0x48 0x69
            /// 0x00 the length is 2 and the result is "Hi".
            /// </summary>
            private string ToStr(IntPtr strptr)
            {
                if (strptr == IntPtr.Zero)
                    return "";
                var length = 0;
                while (Marshal.ReadByte(strptr, length) != 0) length++;
                return ToStr(strptr, length);
            }
            /// <summary>
            /// Copies exactly length bytes, so any zero byte inside that span is kept. The message
            /// callbacks call this directly with their own length.
            /// </summary>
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
                    // Any failure while copying or decoding reaches the handler as an empty string
                    // instead of an exception crossing into native code.
                    return string.Empty;
                }
            }

            private void PartyUpdated(IntPtr displayName, IntPtr callerId) =>
                handler.PartyUpdated(ToStr(displayName), ToStr(callerId));
            /// <summary>
            /// Message text uses the native length rather than a NUL scan, so it need not be
            /// terminated.
            /// </summary>
            private void message_arrived(IntPtr text, int length) =>
                handler.message_arrived(ToStr(text, length));
            private void message_failed(IntPtr text, int length, int code) =>
                handler.message_failed(ToStr(text, length), code);
            private void message_delivered(IntPtr text, int length) =>
                handler.message_delivered(ToStr(text, length));
            private void SipChatAllowed(bool allowed) =>
                handler.SipChatAllowed(allowed);
            private bool RequestAsyncOffer(int transactionID) =>
                handler.RequestAsyncOffer(transactionID);
            private bool RequestAsyncAnswer(int transactionID, IntPtr sdp) =>
                handler.RequestAsyncAnswer(transactionID, ToStr(sdp));
            /// <summary>
            /// The id arrives already ANSI-marshaled. Only the handler is told; this does not
            /// change the endpoint's DialogSetID.
            /// </summary>
            private void SIPDialogSetIDUpdated(string sip_dialog_set_id) =>
                handler.SIPDialogSetUpdated(sip_dialog_set_id);

            #region Dispose
            /// <summary>
            /// Frees the native listener; called by the owning endpoint after its native call.
            /// </summary>
            internal void Release()
            {
                if (nativeObj != IntPtr.Zero)
                {
                    WebRTCEndpointHandlerInterop_Destructor(nativeObj);
                    nativeObj = IntPtr.Zero;
                }
            }

            /// <summary>
            /// Suppressed in the constructor; the owning endpoint frees the listener through
            /// Release.
            /// </summary>
            ~CallBacks()
            {
                if (nativeObj != IntPtr.Zero)
                {
                    WebRTCEndpointHandlerInterop_Destructor(nativeObj);
                    nativeObj = IntPtr.Zero;
                }
            }
            #endregion
        }
        #endregion
    }
}
