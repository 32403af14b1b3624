/*
 * Exposes the current connection's call properties to scripts and keeps the caller snapshot in
 * step with the connection. Assigning Connection recomputes the log identifier and then refreshes
 * caller data, which raises OnPartyChanged when the caller's connection object changes. Nearly
 * every property reads through Connection and has a fallback for when no connection is set: an
 * empty string, zero, null, an empty collection, the current UTC time or a stopped recording
 * state. Scripts can therefore read them before a connection exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using CallFlow;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;

namespace CallFlowCore
{
    internal partial class CallPair
    {
        private bool NoConnection => Connection is null;

        internal ActiveConnection Connection
        {
            get => connection;
            // The log identifier changes only for a new non-null connection. Caller data is
            // refreshed on every assignment, including one with the same connection or with null.
            set
            {
                // Connection changed - need update dialogue to avoid DN level events
                if ( !(connection?.Equals( value ) ?? false) && value is not null )
                {
                    // remember last ID for logging
                    var oldid = _capturedID;
                    // For ID 5, call 12 and call connection 3, the identifier becomes
                    // "5.[C:12.3]".
                    _capturedID = value.ID + ".[C:" + value.CallID + "." + value.CallConnectionID + "]";

                    if ( oldid is null )
                        logger.LogInformation( "LogID has been set to {CapturedID}", _capturedID );
                    else if ( oldid != _capturedID )
                        logger.LogInformation( "LogID changed from {OldID} to {CapturedID}", oldid, _capturedID );
                }
                connection = value;
                CaptureCallerData();
            }
        }
     

        public event Action OnPartyChanged;

        /// <summary>
        /// Returns true when the party connection was copied into the caller snapshot. The copy
        /// happens when the party is talking, or at any status when the extension does not auto
        /// answer. Otherwise the old snapshot stays and the result is false. Start requires a true
        /// result before it starts the script.
        /// </summary>
        internal bool CaptureCallerData()
        {
            // we cannot update the caller if this is not an Inbound call or the call is routed directly to the endpoint (AUTOANSWER==1)

            if ( Connection is not null )
            {
                var callerconnection = Connection.GetPartyConnection();

                if ( callerconnection is not null && ( callerconnection.Status == ConnectionStatus.Talking || !AutoAnswer ) )
                {
                    logger.LogDebug( "Caller connection refreshed with AC.{Id}(C:{CallID}.{ConnectionID})", callerconnection.ID, callerconnection.CallID, callerconnection.CallConnectionID );

                    var old = myCaller.CallerConnection;

                    // The event is raised only when the party connection differs from the stored
                    // one. An equal connection is still assigned, so the snapshot holds the newest
                    // object. Exceptions thrown by subscribers are logged, and each subscriber is
                    // called separately, so a failing script handler cannot interrupt the refresh.
                    if ( old?.Equals( callerconnection ) != true )
                    {
                        myCaller.CallerConnection = callerconnection;
                        InvokeEach( OnPartyChanged, handler => handler(), nameof( OnPartyChanged ) );
                    }
                    else
                    {
                        myCaller.CallerConnection = callerconnection;
                    }

                    return true;
                }
            }
            return false;
        }


        public object PS => ps as object;

        public ICallerInfo Caller => myCaller;

        /// <summary>
        /// When the connection's data is not a Dictionary&lt;string, string&gt;, each read returns
        /// a new empty dictionary, and entries added to it are not stored anywhere.
        /// </summary>
        public Dictionary<string, string> AttachedData => Connection?.AttachedData as Dictionary<string, string> ?? [];

        public DateTime LastChangeStatus => Connection?.LastChangeStatus ?? DateTime.UtcNow;

        public bool IsOutbound => Connection?.IsOutbound ?? false;

        public bool IsInbound => Connection?.IsInbound ?? false;

        public string DialedNumber => Connection?.DialedNumber ?? "";

        public string ExternalParty => Connection?.ExternalParty ?? "";

        public SOLLAVEX.Configuration.DN InternalParty => Connection?.InternalParty;

        /// <summary>
        /// With no connection this casts zero to ConnectionStatus, so comparisons with named
        /// statuses such as Talking or Ringing do not match.
        /// </summary>
        public ConnectionStatus Status => Connection?.Status ?? 0;

        public string HistoryIDOfTheCall => Connection?.HistoryIDOfTheCall ?? "";

        public SOLLAVEX.Configuration.DN OriginatedBy => Connection?.OriginatedBy;

        public int ReferredBy => Connection?.ReferredBy ?? 0;

        public int CallConnectionID => Connection?.CallConnectionID ?? 0;
        public int CallID => Connection?.CallID ?? 0;
        public SOLLAVEX.Configuration.DN OnBehalfOf => Connection?.OnBehalfOf;

        public SOLLAVEX.Configuration.DN DN => Connection?.DN;


        public ActiveConnection[] OtherCallParties => Connection?.OtherCallParties  ?? [];
        public RecordingAction RecordingState => Connection?.RecordingState ?? RecordingAction.Stop;

        /// <summary>
        /// Unlike its neighbours, this reads Connection without a null check, so it needs a
        /// connection to be set.
        /// </summary>
        public int ID => Connection.ID;

        /// <summary>
        /// Provides access to the caller ID of the end point. This is CallerID at the moment when the party is set. 
        /// Connection might be redirected and no longer associated the caller. 
        /// Use Caller property to access current status. 
        /// This properties accesses xml-db each time is called.
        /// </summary>
        public string CallerID => myCaller.CallerID;

        /// <summary>
        /// Provides access to the caller NAME of the end point. This is CallerName at the moment when the party is set. 
        /// Connection might be redirected and no longer associated the caller. 
        /// Use Caller property to access current status. 
        /// This properties accesses xml-db each time is called.
        /// </summary>
        public string CallerName => myCaller.CallerName;

        /// <summary>
        /// Provides access to the did of the caller end point. This is DIDName at the moment when the party is set. 
        /// Connection might be redirected and no longer associated the caller. 
        /// Use Caller property to access current status. 
        /// This properties accesses xml-db each time is called.
        /// </summary>
        public string DIDName => myCaller.DIDName;
        public string CalledNumber => myCaller.CalledNumber;

        /// <summary>
        /// Combines the handler's type name, or a placeholder when no handler is set, with the
        /// identifier built by the Connection setter.
        /// </summary>
        string IScriptHostLogObject.LogID => $"{CallHandler?.GetType().ToString() ?? "<no handler>"}.{_capturedID}";

        /// <summary>
        /// Reads a connection attribute by name. The result is an empty string when there is no
        /// connection or when the indexer returns null.
        /// </summary>
        public string this[string idx] => Connection?[idx] ?? "";
    }
}
