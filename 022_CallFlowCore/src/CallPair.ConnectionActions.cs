/*
 * Forwards snapshot operations to the current connection and wraps the callback-based call control
 * methods as tasks for scripts. The forwarders use the null-conditional form, so with no
 * connection they do nothing or return false or null. CreateInternalTask bridges the two styles:
 * it hands a completion action to a callback method and exposes the result through a
 * TaskCompletionSource, optionally cancelled when the call terminates. UpdateState receives
 * dialogue notifications and applies DTMF, prompt, recording and transfer state, in that order,
 * under one lock.
 */
using CallFlow;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using SOLLAVEX.PBXAPI;

namespace CallFlowCore
{
    partial class CallPair
    {
        public void Drop( PhoneSystem.DropRingingAction ringing_action = PhoneSystem.DropRingingAction.Reject )
        {
            Connection?.Drop( ringing_action );
        }

        /// <summary>
        /// Answers only a ringing call on an extension that does not auto answer, by sending answer
        /// with the connection's sip_dialog_set_id. True means the request was sent, not that media
        /// is up. Any other state logs a warning and returns false.
        /// </summary>
        public bool Answer()
        {
            logger.LogInformation( "Request Answer: AutoAnswer={AutoAnswer} ConnectionStatus{Status}", AutoAnswer, connection?.Status );
            try
            {
                if ( !AutoAnswer && Connection?.Status == ConnectionStatus.Ringing )
                {
                    ps.ServiceCall( connection.DN.Number,
                        new Dictionary<string, string>
                        {
                            ["method"] = "answer",
                            ["sip_dialog_id"] = connection["sip_dialog_set_id"]
                        } );
                    return true;
                }
                logger.LogWarning( "Answer request skipped AUTOANSWER={AutoAnswer} Connection Status={Status}", AutoAnswer, Connection?.Status );
            }
            catch ( Exception ex )
            {
                logger.LogError( ex, "Failed to execute Answer request. No actions performed" );
            }
            return false;
        }

        /// <summary>
        /// With no connection this returns null instead of a task. Otherwise the task's result is
        /// whether the attach operation completed successfully; a fault or a cancellation both give
        /// false.
        /// </summary>
        public Task<bool> AttachConnectionData( Dictionary<string, string> dataset )
        {
            var current = Connection;
            if ( current is null )
                return null;
            return CallControlAPI.AttachConnectionDataAsync( current, dataset ).ContinueWith( x => x.IsCompletedSuccessfully );
        }

        public void ReplaceWithPartyOf( ActiveConnection otherConnection )
        {
            Connection?.ReplaceWithPartyOf( otherConnection );
        }

        public void ReplaceWith( string number )
        {
            Connection?.ReplaceWith( number );
        }

        public void MoveTo( RegistrarRecord device )
        {
            Connection?.MoveTo( device );
        }

        public void Divert( string destination, bool VMBox )
        {
            Connection?.Divert( destination, VMBox );
        }

        public void Divert( RegistrarRecord the_device )
        {
            Connection?.Divert( the_device );
        }

        public void Bargein( string dn, PBXConnection.BargeInMode mode )
        {
            Connection?.Bargein( dn, mode );
        }

        public void Bargein( RegistrarRecord the_device, PBXConnection.BargeInMode mode )
        {
            Connection?.Bargein( the_device, mode );
        }

        public void ChangeRecordingState( RecordingAction newState, string folder = "" )
        {
            Connection?.ChangeRecordingState( newState, folder );
        }

        public IOMSnapshot Clone()
        {
            return (IOMSnapshot)Connection?.Clone();
        }

        public void Dispose()
        {
            Connection?.Dispose();
        }

        public bool Reroute( IEnumerable<RouteRequest> routeRequests )
        {
            return Connection?.Reroute( routeRequests ) ?? false;
        }

        public bool CancelRerouteRequest( string targetId )
        {
            return Connection?.CancelRerouteRequest( targetId ) ?? false;
        }

        /// <summary>
        /// backgroundmusic is remembered so StopCurrentPrompt can restart the music after stopping
        /// a prompt. The files get keys file000, file001 and so on, in array order.
        /// </summary>
        public void SetBackgroundAudio( bool startstop, string[] files )
        {
            backgroundmusic = startstop;

            var currentrequest = new Dictionary< string, string >
            {
                ["sip_dialog_id"] = qdialogue.GetName(),
                ["method"] = "play_moh",
                ["yesno"] = startstop ? "1" : "0"
            };

            int i = 0;
            foreach ( var item in files.ToDictionary(x=> $"file{i++:D03}", y =>y) )
            {
                currentrequest.Add( item.Key, item.Value );
            }

            ps.ServiceCall( Connection.DN.Number, currentrequest );
        }
        /// <summary>
        /// When media is not ready, the handler is queued and later runs inside Start. Otherwise it
        /// runs immediately under the lock. The return value says which of the two happened.
        /// </summary>
        public bool RunWithMedia( System.Action MediaReadyHandler )
        {
            lock ( this )
            {
                if ( !Ready )
                {
                    logger.LogInformation( "RunWithMedia postpone requested action" );
                    OnMediaReady += MediaReadyHandler;
                    return false;
                }
                else
                {
                    logger.LogInformation( "RunWithMedia runs requested action immediately" );
                    MediaReadyHandler?.Invoke();
                    return true;
                }
            }
        }
        public Task<bool> PlayPrompt( string promptset, string[] files, PlayPromptOptions options )
        {
            // An empty list just stops playback and completes at once with true. PlayPrompt calls
            // no callback for an empty array, so the task would otherwise never finish.
            if ( files.Length == 0 )
            {
                PlayPrompt( promptset, files, options, x => { } );
                return Task.FromResult( true );
            }

            return this.CreateInternalTask<bool>( $"PlayPrompt({promptset}, {string.Join("\n",files)}, {options})", x => PlayPrompt( promptset, files, options, x ) );
        }
        public Task<bool> RouteTo( string destination, string nameaddr, int timeout_seconds )
        {
            return this.CreateInternalTask<bool>( $"RouteTo({destination}, {nameaddr}, {timeout_seconds})", x => RouteTo( destination, nameaddr, timeout_seconds, x ) );
        }

        public Task<bool> StartRecording( string FileName, RecordDirection recordDirection )
        {
            return this.CreateInternalTask<bool>( $"StartRecording({FileName}, {recordDirection})", x => StartRecording( FileName, recordDirection, x ) );
        }
        public Task<bool> StartRecording( RecordDirection recordDirection )
        {
            return this.CreateInternalTask<bool>( $"StartRecording({recordDirection})", x => StartRecording( recordDirection, x ) );
        }
        public Task<bool> AssureMedia()
        {
            // Completes with true once media is ready. If media is not ready, the completion is
            // queued for Start and an answer is requested. If the call ends first, media
            // cancellation cancels the task.
            return this.CreateInternalTask<bool>( "AssureMedia()", x => { if ( !RunWithMedia( () => x( true ) ) ) Answer(); } );
        }
        public Task<bool> AnswerAsync()
        {
            return AssureMedia();
        }
        /// <summary>
        /// TrySetResult and TrySetCanceled let the first outcome win, so a second callback or a
        /// result arriving after termination is ignored. The registration is made before
        /// methodToCall runs, so a termination during the call is not missed. A token that is
        /// already cancelled cancels the task at once. The registration is disposed once a result
        /// arrives.
        /// </summary>
        private Task<T> CreateInternalTask<T>( string InternalTaskName, System.Action<System.Action<T>> methodToCall, bool NeedMediaCancellation = true )
        {
            TaskCompletionSource<T> tcs = new();
            logger.LogTrace( "Start task for {InternalTaskName}", InternalTaskName );

            if ( NeedMediaCancellation )
            {
                // we subscribe to Media Cancellation if called API requests it
                var registration = MediaCancellation.Register( () =>
                {
                    tcs.TrySetCanceled();
                } );

                methodToCall( x =>
                {
                    logger.LogTrace( "{InternalTaskName}.SetResult({Result})", InternalTaskName, x );
                    tcs.TrySetResult( x );
                    registration.Dispose();
                } );
            }
            else
                methodToCall( x =>
                {
                    logger.LogTrace( "{InternalTaskName}.SetResult({Result})", InternalTaskName, x );
                    tcs.TrySetResult( x );
                } );

            return tcs.Task;
        }

        /// <summary>
        /// Media cancellation is off because the nested flow's task is completed only by Return,
        /// when it pops the entry pushed by the callback form of Call.
        /// </summary>
        public Task<bool> Call( string CallFlow, Dictionary<string, string> CallerDataOverrides = null )
        {
            return this.CreateInternalTask<bool>( $"Call({CallFlow}, {CallerDataOverrides})", x => Call(CallFlow, x, CallerDataOverrides ) , false);// this should not be cancelled
        }

        public Task<bool> AttachCallerData( Dictionary<string, string> data )
        {
            return CallControlAPI.AttachConnectionDataAsync(
                Caller as ActiveConnection,
                data ).ContinueWith( x => x.IsCompletedSuccessfully );
        }

        /// <summary>
        /// Stores the destination and an optional display override as connection data, and Return
        /// reads both when the return stack is empty. With the name Sales and caller 100, the
        /// override is "Sales"&lt;sip:100@domain&gt;, where domain comes from the SIPDOMAIN
        /// parameter. Without a name, the override is empty.
        /// </summary>
        public Task<bool> SetDefaultRoute(string destination, string custom_display_name = null )
        {
            var attachedData = connection.AttachConnectionData(new Dictionary<string, string> {
                ["public_default_destination"] = destination,
                ["public_default_nameooverride"] = custom_display_name is null ? "" : $"\"{custom_display_name}\"<sip:{Caller.CallerID}@{ps.GetParameterValue("SIPDOMAIN")}>"
            });

            return attachedData.ContinueWith( x => x.IsCompletedSuccessfully );
        }

        /// <summary>
        /// Because of this order, when one update carries new digits and the end of an interrupted
        /// prompt, the interrupt completes the prompt with false first. The later prompt report
        /// then no longer matches.
        /// </summary>
        internal void UpdateState()
        {
            lock (this)
            {
                this.DtmfString( qdialogue[ "dtmf" ] );
                this.CurrentPrompt( qdialogue[ "prompt" ] );
                this.Recording( qdialogue[ "recstate" ], qdialogue[ "recfile" ] );
                this.CheckTransferResult();
            }
        }

        public int PartyConnectionID => Connection?.PartyConnectionID ?? 0;

        public DNRef ReferredByDN => Connection?.ReferredByDN;

        public bool OfferProvided => Connection?.OfferProvided ?? false;

        public DNRef RouteTarget => Connection?.RouteTarget;

        public ActiveConnection OriginatedByConnection => Connection?.OriginatedByConnection;

        public ActiveConnection GetPartyConnection()
        {
            return Connection?.GetPartyConnection();
        }
    }
}
