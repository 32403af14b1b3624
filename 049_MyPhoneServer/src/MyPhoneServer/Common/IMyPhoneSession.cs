/*
 * Declares the contract a connected client session offers. It covers identity strings, login
 * stage, nonces, client details, a string-keyed value store and a settable timeout, plus events
 * raised on close and on auth change. The LoginPhase and ProfileType enums and a shared key
 * constant complete it.
 */
using System;

namespace MyPhoneServer.Common
{
    public interface IMyPhoneSession
    {
        string UserHostAddress { get; }
        string SessionID4Log { get; }
        string SessionID { get; }
        string TokenID { get; }
        void Abandon();
        event EventHandler Closed;
        event EventHandler AuthStateChanged;
        ClientTypes ClientType { get; set; }
        LoginPhase AuthPhase { get; set; }
        string Nonce { get; set; }
        string AsyncNonce { get; set; }
        DateTime ConnectedAt { get; }
        string ClientInfo { get; set; }
        string ClientProtocolVersion { get; set; }
        /// <summary>
        /// Holds arbitrary per-session values by string key; callers must cast what they read back.
        /// </summary>
        object this[string key] { get; set; }
        int SessionTimeout { get; set; }
    }
    public enum LoginPhase
    {
        None = 0,
        UserValidated = 1,
        PwdValidated = 2
    }
    public enum ProfileType
    {
        Default = 0,
        Available = 1,
        Away = 2,
        DND = 3,
        Available2 = 4,
        OutOfOffice2 = 5
    }
    public static class SessionFields
    {
        /// <summary>
        /// One shared spelling of this key, so code that reads it and code that writes it stay in
        /// step.
        /// </summary>
        public const string ClientToken = "CLIENT_TOKEN";
    }
}
